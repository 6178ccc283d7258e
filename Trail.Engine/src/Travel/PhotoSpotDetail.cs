namespace Trail.Engine.Travel;

/// <summary>
/// Versioned document expanding any photo spot with data that is not the map
/// marker, following <c>data/photography/spot-detail.schema.json</c>. The
/// binding contract lives in the deliverable spec's schema section;
/// nothing here may contradict it.
/// </summary>
/// <remarks>
/// <para>
/// <b>How the discovery side consumes this.</b> Parsing stays permissive (the
/// established <c>SearchIndexDocuments.json</c> pattern): unknown properties
/// are ignored, and the per-marker sidecar <c>.spot-detail.json</c> files are
/// read leniently, so a malformed or partially filled sidecar degrades to
/// "no detail" away from buildable pages and to a visible build message once
/// the page's spot carries a <c>fact-confirmed</c> detail with the matching
/// spot id. Detail <c>note</c> fields are the sanctioned
/// owner-override channel for the rendered text, and are prose-only for the
/// committed owner.
/// </para>
/// <para>
/// <b>Honesty, per field</b> (schema <c>field_status</c>,
/// <c>date_status_vocabulary</c>): a present value is the owner's figure and
/// renders as prose; an absent value is the machine's statement (openingHours
/// and eventDate absent are <i>not-collected-live</i>, entryFee and parking
/// absent mean no permit administration was found, the same machine discovery
/// exclusions); the only in-schema value with no binding display rule stays an
/// honest question. The <c>placement</c> field has no consumer in the
/// delivered contract.
/// </para>
/// </remarks>
public record PhotoSpotDetail
{
    /// <summary>
    /// IANA time zone reference, e.g. <c>America/Los_Angeles</c>. Machine
    /// discovery uses this only for the event-date derivation rule
    /// (first day = anchor date in this zone; <c>valid_from</c> = 01:00
    /// Wednesday of that FIFA week, <c>valid_to</c> = 23:00 Tuesday of the
    /// last one).
    /// </summary>
    public string? Timezone { get; init; }

    /// <summary>Owner-collected opening hours text; absent means
    /// not-collected-live.</summary>
    public string? OpeningHours { get; init; }

    /// <summary>Owner-collected per-person entry fee text; absent means no
    /// permit administration was found.</summary>
    public string? EntryFee { get; init; }

    /// <summary>Owner-collected accessibility text; absent means
    /// status-unknown.</summary>
    public string? Accessibility { get; init; }

    /// <summary>Mandatory parking status text; absent means no permit
    /// administration was found (discovery exclusions stand, plus a visible
    /// meta-drafter handoff entry where the evidence tripwire fired). Prose
    /// only for the committed-owner carve-out.</summary>
    public string? Parking { get; init; }

    /// <summary>Owner-collected transit availability entries.</summary>
    public IReadOnlyList<PhotoSpotTransit> Transit { get; init; } = Array.Empty<PhotoSpotTransit>();

    /// <summary>Multiple motifs allowed per spot (spot-motif-relation
    /// sub-claim).</summary>
    public IReadOnlyList<PhotoSpotMotif> Motifs { get; init; } = Array.Empty<PhotoSpotMotif>();

    /// <summary>Zero or more reference samples; empty list renders the
    /// AI-honest empty statement, never a fabricated image.</summary>
    public IReadOnlyList<PhotoSpotSample> Samples { get; init; } = Array.Empty<PhotoSpotSample>();
}

/// <summary>
/// One transit-availability entry: a declared-vocabulary mode and free-text
/// detail. Rendering sits inside the mandatory transit-visitor route-safety
/// framing: the current map works as the instrument, the photographer
/// owns the routing, the tool publishes no route data.
/// </summary>
/// <param name="Mode">
/// Declared skeleton vocabulary: subway, bus, Metro, rail, ferry, shuttle,
/// intercity, none-on-site.
/// </param>
/// <param name="Detail">Free-text specifics; rendering is route-safety framed
/// regardless of content.</param>
public record PhotoSpotTransit(string Mode, string Detail);

/// <summary>
/// One motif record: WHERE to shoot and WHAT gear is valid, structurally
/// parallel for named people and named places. The site-experiment framing
/// renders only for captured motif records; the gear paired with a
/// captured record is the best evidence the photographer captured it with
/// that gear and is rendered exactly that, never as a lens recommendation or
/// an ownership claim (the deliverable spec's prose rules).
/// </summary>
public record PhotoSpotMotif
{
    /// <summary>Display name; empty display name is a hard build error.</summary>
    public string Name { get; init; } = "";

    /// <summary>Free-text role (e.g. player, coach, owner).</summary>
    public string? Role { get; init; }

    /// <summary>Geographic coordinates of the motif as the source expresses
    /// them, "latitude,longitude" or ["latitude", "longitude"].</summary>
    public IReadOnlyList<string>? GeoLocation { get; init; }

    /// <summary>Compass bearing from the vantage, in degrees.</summary>
    public double? Direction { get; init; }

    /// <summary>Declared preferred light conditions: sunrise, golden-hour,
    /// dawn, or dusk.</summary>
    public IReadOnlyList<string> Light { get; init; } = Array.Empty<string>();

    /// <summary>Season ranges as months, 1 through 12 inclusive; out-of-range
    /// values are a schema violation.</summary>
    public IReadOnlyList<int> Season { get; init; } = Array.Empty<int>();

    /// <summary>Named lens as noted by the owner; specificity is the personal
    /// detail that carries prose affinity and survives alongside the general
    /// gear-role decision.</summary>
    public string? Lens { get; init; }

    /// <summary>Free-text additional gear.</summary>
    public IReadOnlyList<string> Gear { get; init; } = Array.Empty<string>();

    /// <summary>Owner-stated technique used for this capture.</summary>
    public string? Technique { get; init; }

    /// <summary>Owner's free use; the sanctioned owner-override channel for
    /// this record's rendered prose. Blocklisted owner names
    /// remain hard errors regardless of the note's origin.</summary>
    public string? Note { get; init; }

    /// <summary>Owner flag; true only for record sets the owner captured
    /// herself. Satisfies the site-experiment register.</summary>
    public bool Captured { get; init; }

    /// <summary>Capture date, e.g. "2025-10"; absent means
    /// not-collected-live. No placeholder date is stated anywhere.</summary>
    public string? CapturedOn { get; init; }
}

/// <summary>
/// One reference-sample entry. Not byline-shaped: no by-line
/// heading, no named photographer credit, and no signed "submitted:" line for any
/// collaborator (owner-locked, the deliverable spec's prose rules); the only
/// human credit is the owner's own sameness statement, "Shot by me:"
/// handled at the rendering procedure, not here.
/// </summary>
public record PhotoSpotSample
{
    /// <summary>Image asset reference inline under
    /// assets/travel/&lt;TravelRef&gt;/; the rendering procedure enforces no
    /// external requests.</summary>
    public string? Image { get; init; }

    /// <summary>Muted name link to the in-scope motif record's anchor;
    /// resolution is a hard build error.</summary>
    public string? MotifName { get; init; }

    /// <summary>Owner note: light observed in the reference image.</summary>
    public string? Light { get; init; }

    /// <summary>Owner note: exposure from the reference capture.</summary>
    public string? Exposure { get; init; }

    /// <summary>Collaborator note: declaration wording as handoff text only;
    /// never rendered on a collaborator path.</summary>
    public string? Credit { get; init; }
}
