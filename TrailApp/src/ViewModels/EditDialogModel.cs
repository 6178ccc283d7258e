/*
 * Defines small records that pair an engine value with a display label for the edit dialog's
 * selection lists. The repeat record builds its list from fixed TaskRepeat presets stored as their
 * string form. The calendar record passes through its calendar's label and colour.
 */
using System.Collections.Generic;
using System.Linq;
using Trail.Engine;
using Trail.Engine.Plan;
using Trail.Ui;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Wählbare Vorgangsart + ihre Label-Bezeichnung.</summary>
public record KindChoice(EditKind Kind, string Label);

/// <summary>Wählbarer Teilnahme-Status (Anzeige + Wert, Value = Engine-Literal).</summary>
public record AttendanceChoice(string Value, string Label);

/// <summary>Wählbare Priorität (Value = Engine-Literal).</summary>
public record PriorityChoice(string Value, string Label);

/// <summary>Wählbare Wiederholung.</summary>
public sealed record RepeatChoice(string? Rule, string Label)
{
    public static IReadOnlyList<RepeatChoice> List(string? own = null)
    {
        // The first entry has a null rule for no repetition; every preset's rule is the ToString
        // text of a TaskRepeat.
        var l = new List<RepeatChoice>
        {
            new(null, Loc.T("edit.repeat.none")),
            new(new TaskRepeat("day", 1, false).ToString(), Loc.T("edit.repeat.day")),
            new(new TaskRepeat("week", 1, false).ToString(), Loc.T("edit.repeat.week")),
            new(new TaskRepeat("week", 2, false).ToString(), Loc.T("edit.repeat.2weeks")),
            new(new TaskRepeat("month", 1, false).ToString(), Loc.T("edit.repeat.month")),
            new(new TaskRepeat("year", 1, false).ToString(), Loc.T("edit.repeat.year")),
        };
        // A non-empty own rule is matched against the presets by exact text; when none is equal,
        // it is appended, labelled with its raw rule text.
        if (own is { Length: > 0 } o && l.All(c => c.Rule != o))
        {
            l.Add(new RepeatChoice(o, o));
        }
        return l;
    }
}

/// <summary>Kalender-Auswahlzeile: das Spiegelbild von <see cref="SpaceCalendar"/>.</summary>
public record CalendarChoice(SpaceCalendar Calendar)
{
    /// <summary>
    /// Both properties read live from the wrapped calendar, so bindings show its current label and
    /// colour.
    /// </summary>
    public string Label => Calendar.Label;
    public string Color => Calendar.Color;
}
