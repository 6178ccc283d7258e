namespace Trail.Engine.Processes;

// The quick-reference section of the one process file — small enough to live here, not
// in a file of its own. How many links show and where they show. The bar, the selector
// and the menu all read this. Missing data is the default; "0" turns the section off.
public sealed record QuickLinkSettings(int Max, bool OnMap, bool OnProcess, bool OnHome)
{
	// Never a default that covers everything — a page must stay scannable.
	public const int Most = 20;

	/// <summary>
	/// The default shows eight links, well under Most, and only on the map; the process page and
	/// home stay off until the file says otherwise.
	/// </summary>
	public static QuickLinkSettings Default { get; } = new(Max: 8, OnMap: true, OnProcess: false, OnHome: false);
}
