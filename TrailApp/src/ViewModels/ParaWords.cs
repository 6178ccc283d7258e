using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Para;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>A tag value and the label a select shows for it.</summary>
public record ParaChoice(string? Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// A status as the status select offers it. The wording lives here, not in
/// <c>Trail.Engine</c>, because it is the host's.
/// </summary>
public record StatusChoice(ParaStatus? Status, string Label)
{
    public override string ToString() => Label;   // the status select's option label
}

public record ParaPriorityChoice(double? Value, string Label)
{
    public override string ToString() => Label;   // the priority select's option label
}

/// <summary>
/// The words statuses and priorities show as, and the choices the selects offer.
/// </summary>
public static class ParaWords
{
    public static string Status(ParaStatus status) => Loc.T($"paraStatus.{status}");

    /// A priority row wears its digit's word; a value outside it reads as itself.
    public static string Priority(double value) =>
        Enum.IsDefined(typeof(ParaPriority), (int)value) && value == System.Math.Floor(value)
            ? Loc.T($"paraPriority.{(ParaPriority)(int)value}") : value.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// An item's metadata line: its priority, and its deadline.
    public static string Meta(double? priority, string? deadline)
    {
        var parts = new List<string>();
        if (priority is { } p) parts.Add(Priority(p));
        if (!string.IsNullOrEmpty(deadline)) parts.Add(Loc.T("para.deadlineOn", Formats.Date(deadline)));
        // With neither priority nor deadline this returns an empty string.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Built once on first use, so the labels stay in the language active at that moment.
    /// </summary>
    public static IReadOnlyList<StatusChoice> Statuses { get; } =
        [.. ParaStatuses.All.Select(s => new StatusChoice(s, Status(s)))];

    public static IReadOnlyList<ParaPriorityChoice> Priorities(double? current)
    {
        // The no-priority option always comes first, followed by every defined priority as a whole
        // number.
        var result = new List<ParaPriorityChoice> { new(null, Loc.T("para.noPriority")) }
            .Concat(Enum.GetValues<ParaPriority>().Select(p => new ParaPriorityChoice((double)(int)p, Priority((int)p)))).ToList();
        // A current value matching none of the options, such as 2.5 or 9, is appended last so the
        // select can still show it.
        if (current is { } value && result.All(c => c.Value != value))
            result.Add(new(value, Priority(value)));     // a value outside the digits still gets its own option
        return result;
    }
}
