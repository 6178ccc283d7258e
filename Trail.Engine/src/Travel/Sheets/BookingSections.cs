namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// Keeps callers on one source for section words so manifest keys, headings and toggles never drift
/// apart.
/// </summary>
public static class BookingSections
{
    /// <summary>The icon's word — the manifest key, the heading, the toggle's title.</summary>
    public static string Word(BookingSection section) => TravelVocabulary.Word(section);
}

/// <summary>The report's spelling of the section vocabulary (<c>booking-type</c>).</summary>
public sealed class BookingSectionJson() : VocabularyJson<BookingSection>(BookingSection.Flight);

/// <summary>
/// A booking as the sheet writes it: which day, and which day in the trip that day is (the
/// impression contract's <c>day</c> — resolvable when the trip's departure is a date, else
/// absent). Facts, not a layout: the markup that lays the row out is the contract's business.
/// </summary>
public sealed record BookingWhen(string Date, int? Day);
