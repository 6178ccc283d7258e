using System;
using Trail.Engine.Plan;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// One entry on the day card — the period entry and its presentation, carried
/// together with the place it came from: the space, and the calendar, when it
/// is something a calendar carried.
///
/// Colour is read through the presentation, never from the entry.
/// </summary>
public record EntryItem(PeriodEntry Entry, EntryView View)
{
    /// <summary>
    /// Re-declared so the positional parameters keep init accessors while Space, Calendar and
    /// TripPath are set alongside them.
    /// </summary>
    public PeriodEntry Entry { get; init; } = Entry;
    public EntryView View { get; init; } = View;

    /// <summary>The space the entry is rendered in — the card knows which one.</summary>
    public Workspace? Space { get; init; }

    /// <summary>The calendar the entry came from, or null when it was made in this space.</summary>
    public SpaceCalendar? Calendar { get; init; }

    /// <summary>The colour for the entry, when it has one. The view owns it,
    /// so this only relays it.</summary>
    public string? Color => View.Color;

    /// <summary>Whether the entry carries any colour at all.</summary>
    public bool HasColor => View.HasColor;

    /// <summary>The entry's own stable identity — the durable key the card uses
    /// to make its row collection track the day's entries by identity, instead
    /// of rebuilding it on every refresh.</summary>
    public Guid Uid => Entry.Uid;

    public string Time => View.Time;
    public string Text => View.Text;

    /// <summary>The second line of the entry, as the view gives it.</summary>
    public string? Detail => View.Detail;

    /// <summary>The entry's attendance, as the view gives it.</summary>
    public string? Attendance => View.Attendance;

    /// <summary>Kind glyph for the rail.</summary>
    public string Kind => View.Kind;
    /// <summary>
    /// Read from the entry's Source, not from Calendar, so an entry with a source counts as from a
    /// calendar even when Calendar was left null.
    /// </summary>
    public bool FromCalendar => Entry.Source != null;
    public string? Marker => View.Marker;

    /// <summary>The trip's folder when this entry is a day the trip program
    /// planned. Null for an entry written by hand.</summary>
    public string? TripPath { get; init; }
    /// <summary>
    /// IsTrip and IsEntry are exact opposites, both hanging on TripPath alone, so exactly one of
    /// them is ever true.
    /// </summary>
    public bool IsTrip => TripPath != null;
    public bool IsEntry => TripPath == null;

    /// <summary>The entry has been answered no — shown struck through.</summary>
    public bool IsDeclined { get {
        // Only "declined" and "cancelled" count, matched exactly and case-sensitively; any other
        // value, null included, leaves the entry unstruck.
        var a = Entry.Attendance;
        return a == "declined" || a == "cancelled";
    } }
}
