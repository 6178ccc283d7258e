namespace Trail.Engine.Processes;

// One process — the picture's group, its processes and steps. It lives in its own file,
// not under carts/<trail>/ (which is walked for trails), so nothing reads it as a trail.
public sealed record ProcessData(IReadOnlyList<ProcessGroup> Groups,
                                 IReadOnlyList<ProcessItem> Processes,
                                 IReadOnlyList<ProcessStep> Steps,
                                 IReadOnlyList<ProcessLink> Links,
                                 IReadOnlyList<QuickLink> QuickLinks,
                                 IReadOnlyList<StoragePlace> Places,
                                 IReadOnlyList<StoragePlaceSeen> Seen)
{
	/// <summary>
	/// One shared instance with all seven lists empty. Because neither Quick nor Labels is set, it
	/// carries QuickLinkSettings.Default and ProcessLabels.Default, so a reader of Empty still sees
	/// the default eight links on the map.
	/// </summary>
	public static ProcessData Empty { get; } = new([], [], [], [], [], [], []);

	// How many quick links show, and where, from the one file of that page. Nothing there
	// is the default; "0" turns the section off.
	public QuickLinkSettings Quick { get; init; } = QuickLinkSettings.Default;

	// The labels above the two lanes. Nothing there is the default.
	public ProcessLabels Labels { get; init; } = ProcessLabels.Default;
}
