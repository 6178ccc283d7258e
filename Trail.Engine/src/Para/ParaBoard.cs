using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Trail.Engine.Para;

/// <summary>A link that names no known record: the record holding it and the link text.</summary>
public sealed record UnresolvedLink<TNote>(ParaRecord<TNote> Record, string Target) where TNote : class, IParaNote, new();

/// <summary>
/// The Projects board: all four families of a Convergence seed, linked by title — a goal names its
/// area, a project its goals, a resource its area. The board is polymorphic over
/// <see cref="IParaNote"/> and over the family records; the rules that hold between the families
/// live here as queries rather than as fields nobody maintains.
/// </summary>
public sealed record ParaBoard(
    IReadOnlyList<ParaArea> Areas,
    IReadOnlyList<ParaGoal> Goals,
    IReadOnlyList<ParaProject> Projects,
    IReadOnlyList<ParaResource> Resources)
{
    /// <summary>The sort all board statements use: invariant culture, case-sensitive.</summary>
    public static StringComparer TitleOrder => StringComparer.Create(CultureInfo.InvariantCulture, false);

    /// <summary>
    /// Case-folded title index, first wins. The schema note's titles are unique under a case-insensitive
    /// filesystem, so a collision is corruption and the first reading stands.
    /// </summary>
    private static Dictionary<string, TRecord> Index<TRecord>(IEnumerable<TRecord> records, Func<TRecord, string> titleOf)
    {
        var index = new Dictionary<string, TRecord>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            // TryAdd keeps the first record when folded titles collide; a later duplicate is
            // ignored rather than throwing.
            index.TryAdd(Text.CaseFold.Fold(titleOf(record)), record);
        }
        return index;
    }

    /// <summary>A project's area: its own frontmatter area, else its first goal's.</summary>
    public static string? ProjectAreaTitle(ParaProject project, IEnumerable<ParaGoal> goals)
    {
        // A project's own area wins even when its goals name a different area.
        if (!string.IsNullOrEmpty(project.Note.AreaTitle))
        {
            return project.Note.AreaTitle;
        }
        var byTitle = Index(goals, goal => goal.Title);
        // Goals are tried in the project's listed order; a listed goal that is unknown or has no
        // area is skipped.
        foreach (var name in project.Note.GoalTitles)
        {
            if (byTitle.TryGetValue(Text.CaseFold.Fold(name), out var goal) && !string.IsNullOrEmpty(goal.Note.AreaTitle))
            {
                return goal.Note.AreaTitle;
            }
        }
        return null;
    }

    /// <summary>The goals filed under an area, by title; goals without an area are in none.</summary>
    public static IReadOnlyList<ParaGoal> GoalsInArea(string areaTitle, IEnumerable<ParaGoal> goals) =>
        [.. goals.Where(goal => Text.CaseFold.TitlesMatch(goal.Note.AreaTitle, areaTitle))];

    /// <summary>The projects whose goals name this one — the area-board membership.</summary>
    public static IReadOnlyList<ParaProject> ProjectsForGoal(string goalTitle, IEnumerable<ParaProject> projects) =>
        [.. projects.Where(project => project.Note.GoalTitles.Any(title => Text.CaseFold.TitlesMatch(title, goalTitle)))];

    /// <summary>The projects of an area: named directly or through one of their goals.</summary>
    public static IReadOnlyList<ParaProject> ProjectsInArea(string areaTitle, IEnumerable<ParaProject> projects, IEnumerable<ParaGoal> goals)
    {
        // The goals are materialised once because ProjectAreaTitle enumerates them for every
        // project; a lazy sequence would otherwise be re-run each time.
        var goalList = goals as IReadOnlyCollection<ParaGoal> ?? [.. goals];
        return [.. projects.Where(project => Text.CaseFold.TitlesMatch(ProjectAreaTitle(project, goalList), areaTitle))];
    }

    /// <summary>The resources filed in an area, by title; resources without an area are in none.</summary>
    public static IReadOnlyList<ParaResource> ResourcesInArea(string areaTitle, IEnumerable<ParaResource> resources) =>
        [.. resources.Where(resource => Text.CaseFold.TitlesMatch(resource.Note.AreaTitle, areaTitle))];

    /// <summary>The shipped priority key: unset sorts after every priority, then the title.</summary>
    public static int ByPriority<TNote>(ParaRecord<TNote> a, ParaRecord<TNote> b) where TNote : class, IParaNote, new()
    {
        var priority = PriorityOf(a.Note).CompareTo(PriorityOf(b.Note));
        return priority != 0 ? priority : TitleOrder.Compare(a.Title, b.Title);
    }

    /// <summary>Priority then earliest kept deadline — the agent task view's ordering, unset deadline sorting last.</summary>
    public static int ByPriorityThenDeadline<TNote>(ParaRecord<TNote> a, ParaRecord<TNote> b) where TNote : class, IDatedParaNote, new()
    {
        var priority = PriorityOf(a.Note).CompareTo(PriorityOf(b.Note));
        if (priority != 0)
        {
            return priority;
        }
        // A missing deadline is replaced by the latest possible ISO date, so undated records sort
        // after dated ones. Ordinal comparison orders ISO yyyy-MM-dd strings by date.
        const string undated = "9999-12-31";
        var deadline = string.CompareOrdinal(a.Note.Deadline ?? undated, b.Note.Deadline ?? undated);
        // Math.Sign reduces the ordinal difference to -1, 0 or 1.
        return deadline != 0 ? Math.Sign(deadline) : TitleOrder.Compare(a.Title, b.Title);
    }

    /// <remarks>Unset sorts last: a ranked item outranks an unranked one.</remarks>
    private static double PriorityOf(IParaNote note) => note.Priority ?? 9007199254740991d;

    /// <summary>
    /// Links that name no known title, in record order — the unresolved-link report.
    /// Carrying the record makes the report answer the first frontmatter question on its own.
    /// </summary>
    public static IReadOnlyList<UnresolvedLink<TNote>> UnresolvedLinks<TNote>(
        IEnumerable<ParaRecord<TNote>> records, Func<TNote, IEnumerable<string>> linkOf, IEnumerable<string> knownTitles)
        where TNote : class, IParaNote, new()
    {
        // Known titles and link targets are both case-folded before comparing, so a link differing
        // only in case still resolves.
        var titles = new HashSet<string>(knownTitles.Select(Text.CaseFold.Fold), StringComparer.Ordinal);
        return
        [
            .. records.SelectMany(record => linkOf(record.Note)
                .Where(target => !titles.Contains(Text.CaseFold.Fold(target)))
                .Select(target => new UnresolvedLink<TNote>(record, target)))
        ];
    }

    /// <summary>The board behind a resolved seed: the four families.</summary>
    public static ParaBoard From(Seed.SeedFolder folder) => new(
        Read<ParaArea, ParaAreaNote>(folder, "area"),
        Read<ParaGoal, ParaGoalNote>(folder, "goal"),
        Read<ParaProject, ParaProjectNote>(folder, "project"),
        Read<ParaResource, ParaResourceNote>(folder, "resource"));

    private static IReadOnlyList<TRecord> Read<TRecord, TNote>(Seed.SeedFolder folder, string family)
        where TRecord : ParaRecord<TNote> where TNote : class, IParaNote, new()
    {
        return [.. folder.Family("nodatrail", family).Select(entry =>
        {
            // A record that deserialises to null stops the whole read with an exception naming the
            // file and family.
            var note = JsonSerializer.Deserialize<TRecord>(entry.Record, Seed.SeedFolder.Json)
                       ?? throw new Seed.SeedException(entry.Path + ": " + family + " record is empty.");
            // The deserialised record is copied with the path set on the copy, so the entry's
            // location travels with the record.
            return (TRecord)((ParaRecord<TNote>)note with { Path = entry.Path });
        })];
    }
}
