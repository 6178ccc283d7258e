using System.Globalization;
using System.Text.Json;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// A cost sheet as a document of display strings: its booking rows, its totals, its extra lines,
/// the optional groups, the summary cells and the column labels.
/// </summary>
public sealed record CostSheetDocument(
    IReadOnlyList<CostSheetRow> Rows,
    IReadOnlyList<CostSheetTotalRow> Totals,
    IReadOnlyList<CostSheetLine> Lines,
    IReadOnlyList<CostSheetOptional> Optionals,
    IReadOnlyList<CostSheetSummary> Summaries,
    CostSheetLabels Labels);

/// <summary>A cost sheet document as JSON and back; emphasis is written as its vocabulary word.</summary>
public static class CostSheetJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new CostSheetEmphasisJson() },
    };

    public static async Task<string> Serialize(CostSheetDocument document)
    {
        using var stream = new MemoryStream();
        await JsonSerializer.SerializeAsync(stream, document, Options);
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static async Task<CostSheetDocument> Parse(string json)
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        return await JsonSerializer.DeserializeAsync<CostSheetDocument>(stream, Options)
            ?? throw new JsonException("Not a cost sheet.");
    }
}

/// <summary>The documents of a journey folder, by section.</summary>
public sealed record JourneyDocument(string Name, IReadOnlyList<JourneyDocumentSection> Sections);

public sealed record JourneyDocumentSection(string Title, IReadOnlyList<JourneyDocumentEntry> Entries);

/// <summary>One file of a journey folder: its name, path, format, size and the metadata it carries.</summary>
public sealed record JourneyDocumentEntry(
    string Name, string Path, string Format, long Size, IReadOnlyList<(string Key, string Value)> Metadata)
{
    /// <summary>The value of a metadata key, compared ignoring case; null when the file does not carry it.</summary>
    public string? Meta(string key) =>
        Metadata.Where(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase)).Select(m => m.Value).FirstOrDefault();
}

/// <summary>
/// A cost sheet made from a journey folder's booking documents: every PDF whose "Document Type"
/// names a booking kind is a row, flights first, then transport, accommodation and activities.
/// </summary>
public static class JourneyCostSheet
{
    /// <summary>The booking kinds, in sheet order, each with the first word of the document types that name it.</summary>
    private static readonly (string Word, string Category)[] Kinds =
    [
        ("flight", "Flights"),
        ("transport", "Transport"),
        ("accommodation", "Accommodation"),
        ("activity", "Activities"),
    ];

    public static CostSheetDocument Generate(JourneyDocument journey, CostSheetLabels labels)
    {
        var rows = journey.Sections.SelectMany(s => s.Entries)
            .Where(e => string.Equals(e.Format, "PDF", StringComparison.OrdinalIgnoreCase))
            .Select(e => (Entry: e, Kind: KindOf(e.Meta("Document Type"))))
            .Where(x => x.Kind >= 0)
            .OrderBy(x => x.Kind)
            .Select(x => new CostSheetRow(
                System.IO.Path.GetFileNameWithoutExtension(x.Entry.Name),
                Kinds[x.Kind].Category,
                x.Entry.Meta("Status") ?? "",
                x.Entry.Meta("Amount") ?? "",
                x.Entry.Meta("Date") ?? "",
                x.Entry.Meta("Reference") ?? "",
                x.Entry.Name))
            .ToList();
        var total = Sum(rows.Select(r => r.Amount));
        return new CostSheetDocument(
            rows,
            [
                new CostSheetTotalRow(labels.Bookings, total, "", CostSheetEmphasis.Subtotal),
                new CostSheetTotalRow(labels.Settlement, total, "", CostSheetEmphasis.Strong),
            ],
            [],
            [],
            [new CostSheetSummary("Documents", rows.Count.ToString(CultureInfo.InvariantCulture))],
            labels);
    }

    /// <summary>Which kind a document type names, by its first word; -1 for none.</summary>
    private static int KindOf(string? documentType)
    {
        var word = (documentType ?? "").Trim().Split(' ')[0];
        return Array.FindIndex(Kinds, k => string.Equals(k.Word, word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Amounts written "100 EUR" summed per currency, joined with " + "; amounts that do not read are left out.</summary>
    private static string Sum(IEnumerable<string> amounts)
    {
        var sums = new System.Collections.Generic.OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var amount in amounts)
        {
            var parts = amount.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) continue;
            sums[parts[1]] = sums.GetValueOrDefault(parts[1]) + value;
        }
        return string.Join(" + ", sums.Select(s => s.Value.ToString("0.##", CultureInfo.InvariantCulture) + " " + s.Key));
    }
}
