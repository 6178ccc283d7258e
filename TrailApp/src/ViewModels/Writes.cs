using System.Globalization;
using System.Text.Json;
using Trail.Engine.Ledger;
using Trail.Engine.Seed;
using Trail.Sync;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Helpers every editor's view model shares for reading and writing days, figures, text and records.</summary>
/// <remarks>Every helper uses the invariant culture and exact formats, so the same string reads the same on every machine.</remarks>
public static class Writes
{
    /// <summary>Carries any boundary value into wire format without a format-specific helper per type.</summary>
    public static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>The fields a posting is written with; the journal is the year and month the posting's date opens with.</summary>
    public static Dictionary<string, JsonElement> PostingFields(Posting p, Guid entry) =>
        new()
        {
            ["journal"] = Writes.Json(p.Date[..7]),
            ["date"] = Writes.Json(p.Date),
            ["debit"] = Writes.Json(p.Debit),
            ["credit"] = Writes.Json(p.Credit),
            ["amount"] = Writes.Json(p.Amount),
            ["currency"] = Writes.Json(p.Currency),
            ["text"] = Writes.Json(p.Text),
            ["reference"] = Writes.Json(p.Reference),
            ["counterAmount"] = Writes.Json(p.CounterAmount),
            ["counterCurrency"] = Writes.Json(p.CounterCurrency),
            ["entry"] = Writes.Json(entry),
            ["splitOf"] = Writes.Json(p.SplitOf),
            ["importKey"] = Writes.Json(p.ImportKey),
        };

    /// <summary>Saves one record: an add when there is no key, otherwise an edit of only the fields that differ from the record as it was before.</summary>
    /// <remarks>Returns whether anything was written.</remarks>
    public static async Task<bool> SaveAsync(IRecordWriter writer, string entity, Guid? uid, object? before, IReadOnlyDictionary<string, JsonElement> fields)
    {
        // With no key the record is new, so every field is written.
        if (uid is not { } key)
        {
            await writer.AddAsync(entity, fields);

            return true;
        }

        // With no earlier record the element is default, its kind is not Object, and every field
        // counts as changed.
        var old = before is null ? default : JsonSerializer.SerializeToElement(before, SeedFolder.Json);

        // A field is kept when the old record lacks it or holds a different value; fields the old
        // record has but the new one lacks are not written.
        Dictionary<string, JsonElement> changed = new(fields.Where(f => old.ValueKind != JsonValueKind.Object || !old.TryGetProperty(f.Key, out var was) || !Same(was, f.Value)));

        if (changed.Count > 0)
            await writer.EditAsync(entity, key, changed);

        return changed.Count > 0;
    }

    /// <summary>Whether two field values are equal, numbers being compared by value.</summary>
    private static bool Same(JsonElement a, JsonElement b)
    {
        // Numbers are compared by decimal value, so 10 and 10.00 count as the same and no edit is
        // written.
        if (a.ValueKind != JsonValueKind.Number || b.ValueKind != JsonValueKind.Number)
            return JsonElement.DeepEquals(a, b);

        // GetDecimal throws for a number outside the decimal range.
        return a.GetDecimal() == b.GetDecimal();
    }

    /// <summary>Serialise a nullable day as <c>yyyy-MM-dd</c>, or null when the caller leaves it blank.</summary>
    public static string? Iso(DateTime? day) => day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Reads a <c>yyyy-MM-dd</c> day, or null when the text is not one.</summary>
    public static DateTime? Day(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

    /// <summary>The text trimmed, or null when it is blank.</summary>
    public static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>The text trimmed and in upper case, or null when it is blank.</summary>
    public static string? Upper(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim().ToUpperInvariant();

    /// <summary>An amount with two decimals, or an empty string when there is none.</summary>
    public static string Figure(decimal? amount) => amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";

    /// <summary>The day the app runs on.</summary>
    public static DateOnly Today => DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);

    /// <summary>Writes the fields that differ from those the sheet opened with; nothing when none does.</summary>
    public static async Task SaveAsync(this IRecordWriter writer, string entity, Guid uid,
        IReadOnlyDictionary<string, JsonElement>? before, IReadOnlyDictionary<string, JsonElement> after)
    {
        var changed = after
            .Where(f => before is null || !before.TryGetValue(f.Key, out var was) || was.GetRawText() != f.Value.GetRawText())
            .ToDictionary(f => f.Key, f => f.Value);
        if (changed.Count > 0) await writer.EditAsync(entity, uid, changed);
    }
}
