using Trail.Engine.Plan;

namespace TrailApp.ViewModels;

using TrailApp.Localization;

/// <summary>What any place, list or agenda shows of one agenda entry.</summary>
public record EntryView(
    string? Time,
    string Kind,
    string Text,
    string? Detail,
    string? Attendance)
{
    /// <summary>What marks the entry's line — its time, or a bullet when it has none.</summary>
    public string Marker => Time ?? "•";

    /// <summary>The entry's own colour, when it sticks out — `#RRGGBB`, or none.</summary>
    public string? Color { get; init; }

    /// <summary>Whether a colour swatch is to be shown at all.</summary>
    public bool HasColor => Color != null;

    /// <summary>The entry it shows.</summary>
    public Guid Uid { get; init; }

    /// <summary>Draws the view from one entry.</summary>
    public static EntryView Of(PeriodEntry entry)
    {
        // A range needs both ends; a start alone stands by itself, and an end without a start
        // shows nothing, so the marker falls back to a bullet.
        var time = entry.Start.Length > 0 && entry.End.Length > 0
            ? $"{entry.Start}–{entry.End}"
            : entry.Start.Length > 0 ? entry.Start : null;
        // The kind is matched without regard to case; an unknown kind shows its raw word rather
        // than nothing.
        var kind = Enum.TryParse<EntryKind>(entry.Kind, true, out var parsedKind)
            ? Loc.T($"entry.{parsedKind}")
            : entry.Kind;
        // The note's word, then the notes themselves — the same markup
        // stripped, as everywhere text alone is wanted.
        var headline = new List<string>();
        // Order of the detail line: the note's word, the place, the persons, then the notes.
        if (entry.Context is { } about) headline.Add(about.Title);

        // The place behind it, when there is one.
        if (entry.Place is { } place) headline.Add(place.Title);

        // Who the entry is with.
        headline.AddRange(entry.Persons.Select(person => person.Title));
        // Parts join with a middle dot, the notes flattened to one line; when every part is
        // missing the detail is null, never an empty string.
        var detail = string.Join(
            " · ",
            headline.Concat(entry.Notes.Length > 0
                ? [Formats.PlainLinks(entry.Notes.Replace('\n', ' '))]
                : []))
            is { Length: > 0 } joined ? joined : null;
        // An attendance that matches no known kind is left out entirely.
        var attendance = Enum.TryParse<AttendanceKind>(entry.Attendance, true, out var parsedAttendance)
            ? Loc.T($"attendance.{parsedAttendance}")
            : null;
        // As the note writes them — a link's own word included. A stub says
        // its note's word alone; an entry without a body cannot need more.
        var text = entry.Text.Length > 0 ? entry.Text : entry.Context?.Title ?? "";
        // Colour stays unset here, so HasColor is false for every view drawn by this method.
        return new EntryView(time, kind, text, detail, attendance) { Uid = entry.Uid };
    }
}
