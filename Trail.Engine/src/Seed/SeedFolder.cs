using System.Text.Json;
using System.Text.Json.Serialization;

namespace Trail.Engine.Seed;

/// <summary>
/// A wound seed on disk — one folder of JSON, the directory a git repository keeps.
/// <c>notes.json</c> is the note
/// bodies; every other file is one section under the same envelope. The read side
/// holds none of a section's types and validates none of its contents: a section is
/// an ordered family of records and nothing more, so how it is read belongs to the
/// section that wants it.
/// </summary>
public sealed class SeedFolder
{
    /// <summary>
    /// Compared ordinally against the file's format string; any other spelling or casing marks the
    /// file as not part of the seed.
    /// </summary>
    public const string Format = "nodatrail-seed";
    public const int SupportedVersion = 1;

    /// <summary>The one source a seed always holds — the note.</summary>
    public const string NotesSource = "notes";

    public required NotesManifest Manifest { get; init; }

    /// <summary>Every section under the seed, keyed by its <c>source</c>, ordinally —
    /// the notes file is the <see cref="Manifest"/>, not a section.</summary>
    public required IReadOnlyDictionary<string, SectionFile> Sections { get; init; }

    /// <summary>The records one family holds under one source, in the order the wound
    /// seed wrote them — empty when the source or the family is not there.</summary>
    public IReadOnlyList<FamilyEntry> Family(string source, string family) =>
        Sections.TryGetValue(source, out var section) && section.Families.TryGetValue(family, out var records)
            ? records
            : [];

    /// <summary>A family's parsed lines exactly as the wound seed wrote them — every line
    /// lands, verbatim in the grid's own words, and empty when the source or the family
    /// is not there: a seed that never parsed a family carries none of its lines.</summary>
    public IReadOnlyList<LineEntry> Lines(string source, string family) =>
        Sections.TryGetValue(source, out var section)
            && section.Lines is { } byFamily
            && byFamily.TryGetValue(family, out var lines)
                ? lines
                : [];

    /// <summary>Reads every JSON file in the folder that carries the wound seed format
    /// marker — the folder also holds things no wound seed owns, and those are neither
    /// the note nor an error. <c>notes.json</c> must be among them.</summary>
    public static SeedFolder Load(string folder)
    {
        NotesManifest? manifest = null;
        // Ordinal keys make Family and Lines lookups case-sensitive, so "Core" and "core" are
        // different sources.
        var sections = new Dictionary<string, SectionFile>(StringComparer.Ordinal);

        // Files are read in ordinal name order, so which notes file wins and which
        // duplicate-source file is reported never depends on the file system's listing order.
        foreach (var file in Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(file);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            // A file that is not a JSON object or lacks the exact format string is skipped
            // silently, so unrelated JSON can share the folder; a file that does not parse as JSON
            // still throws from Parse.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var format)
                || format.ValueKind != JsonValueKind.String
                || format.GetString() != Format)
                continue;

            // A missing or non-numeric version becomes -1, so it fails the check below with a
            // readable message instead of throwing inside GetInt32.
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32()
                : -1;
            // Any marked file with another version stops the whole load; no partial seed is
            // returned.
            if (version != SupportedVersion)
                throw new SeedException($"{Path.GetFileName(file)} is seed version {version}; this reader knows {SupportedVersion}.");

            // GetProperty throws when a marked file has no source; a JSON null source becomes the
            // empty string and is then kept as an ordinary section key.
            var source = root.GetProperty("source").GetString() ?? "";
            // A later notes file replaces an earlier one without error, unlike sections, where a
            // duplicate source throws.
            if (source == NotesSource)
                manifest = JsonSerializer.Deserialize<NotesManifest>(root, Json);
            else
            {
                var section = JsonSerializer.Deserialize<SectionFile>(root, Json)
                    ?? throw new SeedException($"{Path.GetFileName(file)} is empty.");
                // Two files naming the same source are an error rather than a merge, since each
                // section's family order comes from a single file.
                if (!sections.TryAdd(source, section))
                    throw new SeedException($"Two section files claim the source '{source}'.");
            }
        }

        // Sections alone do not make a seed: without the notes file the load fails even when every
        // section read cleanly.
        if (manifest is null)
            throw new SeedException($"No {NotesSource}.json in {folder}.");
        return new SeedFolder { Manifest = manifest, Sections = sections };
    }

    /// <summary>How the wound seed serializes: camelCase, read case-insensitively.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Records keep their kinds as words ("incoming", "ordered"), the enum names in camel case.
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}

/// <summary>The envelope every wound seed file carries.</summary>
public record SeedHeader
{
    /// <summary>Always <c>nodatrail-seed</c>.</summary>
    public required string Format { get; init; }
    /// <summary>
    /// Loading rejects every value but SupportedVersion, so a loaded header always holds 1.
    /// </summary>
    public required int Version { get; init; }

    /// <summary>The plugin that wound it — its official ID, or <c>core</c> for the personal corpus
    /// — except <c>notes.json</c>, whose source is always <c>notes</c>.</summary>
    public required string Source { get; init; }
    public required string SourceVersion { get; init; }

    /// <summary>ISO 8601 UTC — snapshot semantics: the time the wound happened.</summary>
    public required string GeneratedAt { get; init; }
}

/// <summary>One note as the wound seed read the vault — the raw material, deliberately not
/// a node.</summary>
public record RawNote
{
    /// <summary>The note's vault path — the id the receiving side keeps.</summary>
    public required string Path { get; init; }

    /// <summary>Its display title — always present, since the wound seed pins it.</summary>
    public required string Title { get; init; }

    /// <summary>The note's YAML frontmatter as a JSON object, or <c>null</c> when it has none.</summary>
    public JsonElement? Frontmatter { get; init; }

    /// <summary>The markdown after a well-formed leading fence — verbatim.</summary>
    public required string Body { get; init; }
}

/// <summary><c>notes.json</c> — the note bodies the wound seed carries verbatim for the
/// receiving engine to run through its own transform.</summary>
public record NotesManifest : SeedHeader
{
    public required IReadOnlyList<RawNote> Notes { get; init; }
}

/// <summary>One section record exactly as the wound seed wrote it: order from the file,
/// <c>path</c> always present, <c>record</c> carried as it arrived.</summary>
public record FamilyEntry
{
    /// <summary>The note the record was read from.</summary>
    public required string Path { get; init; }

    /// <summary>The record itself as the source's runtime gave it — the receiving
    /// side's own type validates it.</summary>
    public required JsonElement Record { get; init; }
}

/// <summary>One parsed section line exactly as the wound seed wrote it: which note
/// the parser read, which cited line of it, and the line body carried
/// as it arrived — the receiving side's own shape validates it.</summary>
public record LineEntry
{
    public required string Path { get; init; }

    /// <summary>The 1-based line cited — the grid's own coordinate, never the wound seed's
    /// own counting.</summary>
    public required int Line { get; init; }

    /// <summary>
    /// Carried as raw JSON; nothing on this side checks its shape.
    /// </summary>
    public required JsonElement Record { get; init; }
}

/// <summary>One section's file — <c>schedules.json</c>, <c>verse.json</c>,
/// <c>overture.json</c>: every record each family named, in reading order,
/// and every section line in reading order, under the shared envelope.</summary>
public record SectionFile : SeedHeader
{
    /// <summary>
    /// Family order is the order each list had in the file; lookups return these lists as
    /// deserialized.
    /// </summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<FamilyEntry>> Families { get; init; }

    /// <summary>Every section line, grouped by family and in reading order — one per line the
    /// owning plugin's parser emitted, whatever its shape; null when the file carries none.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<LineEntry>>? Lines { get; init; }
}

/// <summary>A family entry's <c>ref</c> reference: where the
/// note's Title token kept the full value behind a shortcode marker instead. One shape
/// in every family — the scheme names the source and <c>id</c> names the record, so
/// any shape resolves — and resolved before the receiving side ever sees the record:
/// a dangling reference is the wound seed's error, not a runtime's.</summary>
public record NoteRef([property: JsonPropertyName("ref")] string Ref)
{
    /// <summary>No note: the empty reference, which resolves to nothing.</summary>
    public static readonly NoteRef None = new("");
}
