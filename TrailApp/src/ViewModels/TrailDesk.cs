using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TrailApp.ViewModels;

/// <summary>
/// One checklist choice with whether it's ticked.
/// </summary>
public partial class Tick(string title, bool isChecked) : ObservableObject
{
    /// <summary>
    /// The title is fixed once made; only the tick changes and raises change notices.
    /// </summary>
    public string Title { get; } = title;

    [ObservableProperty]
    public partial bool IsChecked { get; set; } = isChecked;
}

/// <summary>
/// The editing surface the travel sheets share — heading, status line, cancel, the travel digest
/// the choices come from, and the helpers that read and write the form's fields.
/// </summary>
public abstract partial class TravelSheet(Func<Task> saved) : EditSheet
{
    /// <summary>Whether the sheet creates its subject rather than editing it.</summary>
    [ObservableProperty]
    public partial bool IsNew { get; set; } = true;

    /// <summary>The sheet's title; each subclass names its kind.</summary>
    [ObservableProperty]
    public partial string Heading { get; set; } = "";

    /// <summary>The status line under the form.</summary>
    [ObservableProperty]
    public partial string Message { get; set; } = "";

    /// <summary>
    /// Runs once a save's create or edit landed — the re-read of what the sheet changed.
    /// </summary>
    protected Func<Task> Saved { get; } = saved;

    /// <summary>The account's travel digest the sheet's choices come from; empty until set.</summary>
    protected TravelContext Context { get; set; } = TravelContext.Empty;

    /// <summary>
    /// Cancel — leaves the sheet through the unsaved-changes guard.
    /// </summary>
    [RelayCommand]
    private void Cancel() =>
        Unsaved.Leave();

    /// <summary>
    /// Refills a choice collection with the given items.
    /// </summary>
    protected static void Fill<T>(ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T> items)
    {
        // The existing items are dropped first, so a refill replaces the choices and never appends
        // to them.
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>Combines the date picker and the time text into one ISO day; the null day — no date picked — is no value at all.</summary>
    protected static string? Iso(DateTime? day, string time) =>
        day is not { } at ? null :
        Clock(time) is { } clock
            ? at.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "T" + clock
            : at.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the time a person types into one canonical <c>HH:mm</c> clock, or nothing when there
    /// is none or what was typed is no time. A dot reads as a colon; three or four digits,
    /// <c>1730</c>, read as <c>17:30</c>; out-of-range parts — hours over 23, minutes over 59 —
    /// are illegal, and a lone <c>:30</c> without the hour is too.
    /// </summary>
    protected static string? Clock(string typed)
    {
        var text = (typed ?? "").Trim().Replace('.', ':');
        if (text.Length == 0)
        {
            return null;
        }
        // Only three or four digits with no colon are split: the last two become the minutes, so
        // "930" reads as 9:30 and "1730" as 17:30; five or more digits fall through and fail the
        // hour parse.
        if (!text.Contains(':') && text.Length is 3 or 4)
        {
            text = text[..^2] + ":" + text[^2..];
        }

        var parts = text.Split(':');
        // More than one colon is no time, and so is an empty hour part, which is how a lone ":30"
        // is turned away.
        if (parts.Length > 2 || !int.TryParse(parts[0], out var hour) || hour is < 0 or >= 24)
        {
            return null;
        }
        // A missing minute part means on the hour, so "9" reads as 09:00; a minute that fails to
        // parse becomes -1 so the range check below turns it away.
        var minute = parts.Length == 1 ? 0 : int.TryParse(parts[1], out var typedMinute) ? typedMinute : -1;
        // Both parts come out padded to two digits, so "9.5" reads as 09:05, not 09:50.
        return minute is >= 0 and < 60
            ? $"{hour:00}:{minute:00}"
            : null;
    }

    /// <summary>Splits an ISO day into its date and clock parts — the inverse of <c>Iso</c>, for an edit's form load.</summary>
    protected static (DateTime? Day, string Time) Split(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
        {
            return (null, "");
        }
        // A bare five-character "HH:mm" with no date comes back as the time alone, with no day.
        if (iso.Length == 5 && iso[2] == ':')
        {
            return (null, iso);
        }
        // Only the first ten characters, the yyyy-MM-dd part, go to the day reader.
        var day = Writes.Day(iso.Length >= 10 ? iso[..10] : iso);
        // The clock is taken only when a 'T' follows the date and a full HH:mm fits after it;
        // anything after the minutes is dropped.
        var time = iso.Length >= 16 && iso[10] == 'T' ? iso.Substring(11, 5) : "";
        return (day, time);
    }

    /// <summary>
    /// Reads a whole number the person typed, or nothing when there is none or what they typed is
    /// no number.
    /// </summary>
    protected static int? Number(string typed) =>
        int.TryParse((typed ?? "").Trim(), System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <inheritdoc cref="Number(string)"/>
    protected static string NumberText(int? value) =>
        value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>Reads an amount the person typed; nothing when there is none or none it is.</summary>
    protected static decimal? Amount(string typed) =>
        PostingSheetViewModel.ParseAmount(typed ?? "");

    /// <inheritdoc cref="Amount(string)"/>
    protected static string AmountText(decimal? value) =>
        value?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>Splits text into its trimmed, blank-free lines.</summary>
    protected static System.Collections.Generic.IReadOnlyList<string> Lines(string text) =>
        [.. text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];

    /// <summary>Splits comma-separated text into its trimmed, blank-free members.</summary>
    protected static System.Collections.Generic.IReadOnlyList<string> Commas(string text) =>
        [.. text.Split(',').Select(l => l.Trim()).Where(l => l.Length > 0)];

    /// <summary>
    /// A checklist's choices — the titles ticked, in order; all ticked reads as no restriction,
    /// the empty list, just as none ticked does.
    /// </summary>
    protected static System.Collections.Generic.IReadOnlyList<string> Chosen(System.Collections.Generic.IEnumerable<Tick> ticks)
    {
        var all = ticks.ToList();
        var ticked = all.Where(t => t.IsChecked).Select(t => t.Title).ToList();
        // Ticking every choice gives the empty list, the same as ticking none, so a caller cannot
        // tell those two apart; an empty checklist also gives the empty list.
        return ticked.Count == all.Count ? [] : ticked;
    }
}

/// <summary>
/// One fixed choice a sheet's selector offers — the value and the label it shows.
/// </summary>
public record TravelChoice(string Value, string Label)
{
    /// <summary>
    /// The selector shows the label, while the value is what gets stored.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The account's travel digest in one bundle — the travel and the people, companies and lists
/// the sheets' choices come from.
/// </summary>
public sealed record TravelContext(
    Trail.Data.StoredTravel Travel,
    System.Collections.Generic.IReadOnlyList<string> People,
    System.Collections.Generic.IReadOnlyList<string> Companies)
{
    /// <summary>The empty floor — no travel, no choices.</summary>
    public static TravelContext Empty { get; } = new(new Trail.Data.StoredTravel(new(), new Dictionary<string, Guid>(), new Dictionary<(string, string), IReadOnlyList<Guid>>()), [], []);

    /// <summary>The account's travel.</summary>
    public Trail.Engine.Travel.TravelBoard Board => Travel.Board;

    /// <summary>The account's Lists.</summary>
    public IReadOnlyList<Trail.Data.ContactList> Lists { get; init; } = [];

    /// <summary>People → their Lists.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Guid>> PersonLists { get; init; } = new Dictionary<string, IReadOnlyList<Guid>>();

    /// <summary>
    /// The currency choices a form's picker offers — the fixed CHF/EUR/USD first, then any other
    /// currency mentioned in travel, once each.
    /// </summary>
    public IReadOnlyList<string> Currencies => [.. new[] { "CHF", "EUR", "USD" }
        .Concat(Board.Trips.Select(t => t.Currency))
        .Concat(Board.Trips.SelectMany(t => t.Stops.Select(s => s.Currency).Concat(t.Nights.Select(n => n.Currency)).Concat(t.Transport.Select(l => l.Currency))))
        .Concat(Board.Bookings.Select(b => b.Currency))
        .OfType<string>().Where(c => c.Length > 0).Distinct(StringComparer.Ordinal)];
}
