/*
 * Holds places, groups of processes and quick links, deriving flat process, link and target views
 * from the groups lazily, plus a record pairing a book with two counts.
 */
using System.Linq;

namespace Trail.Engine.Processes;

public sealed record ProcessBook(
	System.Collections.Generic.IReadOnlyList<BookPlace> Places,
	System.Collections.Generic.IReadOnlyList<BookGroup> Groups,
	System.Collections.Generic.IReadOnlyList<BookQuickLink> QuickLinks)
{
	public System.Collections.Generic.IReadOnlyList<BookSkip> Skipped { get; init; } = System.Array.Empty<BookSkip>();

	/// <summary>
	/// Nothing is cached, so ProcessCount and StepCount walk every group again on each call.
	/// </summary>
	public System.Collections.Generic.IEnumerable<BookProcess> Processes => Groups.SelectMany(g => g.Processes);
	public System.Collections.Generic.IEnumerable<BookLink> Links => Processes.SelectMany(p => p.Links);
	/// <summary>
	/// Link targets come before quick-link targets, and duplicates are kept.
	/// </summary>
	public System.Collections.Generic.IEnumerable<BookTarget> Targets =>
		Links.Select(l => l.Target).Concat(QuickLinks.Select(q => q.Target));

	public int ProcessCount => Processes.Count();
	public int StepCount => Processes.Sum(p => p.Steps.Count);
}

public sealed record BookExport(ProcessBook Book, int Ungrouped, int NotesTooLong);
