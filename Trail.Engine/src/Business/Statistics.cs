using System.Globalization;
using Trail.Engine.Charts;
using Trail.Engine.Tickets;

namespace Trail.Engine.Business;

/// <summary>A stacked bar chart: its columns, and every series their segments are of, in stacking order.</summary>
public sealed record ChartData<T>(IReadOnlyList<ChartColumn<T>> Columns, IReadOnlyList<string> Series)
{
    /// <summary>The tallest column's total; 0 for a chart with no columns.</summary>
    public int Highest => Columns.Count == 0 ? 0 : Columns.Max(c => c.Total);
}

/// <summary>Which tickets a ticket chart counts; a null part lets every ticket through.</summary>
public sealed record TicketFilter(string? Type, string? Impact, int? FromYear, string? Owner);

/// <summary>Which defects a defect chart counts; a null part lets every defect through. A type of
/// <see cref="Statistics.UnknownType"/> counts the defects no typed ticket names.</summary>
public sealed record DefectFilter(string? Type, string? Module);

/// <summary>The charts of the statistics page: tickets per year stacked by the version they were detected in,
/// and defects per version stacked by their business risk.</summary>
public static class Statistics
{
    /// <summary>The type that stands for "no ticket gives one".</summary>
    public const string UnknownType = "\0unknown";

    /// <summary>The values of a field that holds several: separated by commas, semicolons or lines, trimmed.</summary>
    public static IEnumerable<string> Values(string? field) =>
        string.IsNullOrWhiteSpace(field) ? [] : field.Split([',', ';', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A column or series key as it is shown: the key itself, trimmed.</summary>
    public static string Label(string key) => key.Trim();

    /// <summary>
    /// Tickets per year they were created in, one column for every year from the first to the last, each stacked
    /// by the version the ticket was detected in ("" for none), versions in release order.
    /// </summary>
    public static ChartData<T> TicketsPerYear<T>(IEnumerable<T> items, Func<T, Ticket> ticket, TicketFilter filter)
    {
        var counted = items
            .Select(item => (Item: item, Ticket: ticket(item), Year: YearOf(ticket(item).Created)))
            .Where(t => t.Year is not null
                && (filter.Type is null || Same(t.Ticket.Type, filter.Type))
                && (filter.Impact is null || Values(t.Ticket.Impact).Any(v => Same(v, filter.Impact)))
                && (filter.FromYear is null || t.Year >= filter.FromYear)
                && (filter.Owner is null || Same(t.Ticket.Owner, filter.Owner)))
            .ToList();
        if (counted.Count == 0) return new([], []);
        var series = Versions(counted.Select(t => t.Ticket.Detected?.Trim() ?? ""));
        var first = counted.Min(t => t.Year!.Value);
        var last = counted.Max(t => t.Year!.Value);
        var columns = Enumerable.Range(first, last - first + 1).Select(year =>
        {
            var inYear = counted.Where(t => t.Year == year).ToList();
            return new ChartColumn<T>(year.ToString(CultureInfo.InvariantCulture),
                [.. series.Select(s => new ChartSegment<T>(s, [.. inYear.Where(t => (t.Ticket.Detected?.Trim() ?? "") == s).Select(t => t.Item)]))
                    .Where(segment => segment.Count > 0)],
                [.. inYear.Select(t => t.Item)]);
        }).ToList();
        return new(columns, series);
    }

    /// <summary>
    /// Defects per version they were detected in (or, <paramref name="byTarget"/>, are fixed in), versions in release
    /// order, each stacked by business risk in the order of <paramref name="risks"/> (an unlisted risk as written,
    /// none as ""). A defect's type is the type of the tickets that name it.
    /// </summary>
    public static ChartData<TD> DefectsByVersion<TD, TT>(IEnumerable<TD> defects, Func<TD, Defect> defect,
        IEnumerable<TT> tickets, Func<TT, Ticket> ticket, bool byTarget, BusinessList risks, DefectFilter filter)
    {
        var allTickets = tickets.ToList();
        bool TypeFits(Defect d)
        {
            if (filter.Type is null) return true;
            var types = DefectLinks.TicketsOf(d, allTickets, ticket).Select(t => ticket(t).Type?.Trim())
                .Where(t => !string.IsNullOrEmpty(t)).ToList();
            return filter.Type == UnknownType ? types.Count == 0 : types.Any(t => Same(t, filter.Type));
        }

        var counted = defects
            .Select(item => (Item: item, Defect: defect(item)))
            .Where(d => (filter.Module is null || Same(d.Defect.Module, filter.Module)) && TypeFits(d.Defect))
            .Select(d => (d.Item, Version: ((byTarget ? d.Defect.Target : d.Defect.Detected) ?? "").Trim(),
                Risk: risks.Find(d.Defect.BusinessRisk)?.Value ?? d.Defect.BusinessRisk?.Trim() ?? ""))
            .ToList();
        var series = counted.Select(d => d.Risk).Distinct(StringComparer.Ordinal)
            .OrderBy(risks.Order).ToList();
        var columns = Versions(counted.Select(d => d.Version)).Select(version =>
        {
            var inVersion = counted.Where(d => d.Version == version).ToList();
            return new ChartColumn<TD>(version,
                [.. series.Select(s => new ChartSegment<TD>(s, [.. inVersion.Where(d => d.Risk == s).Select(d => d.Item)]))
                    .Where(segment => segment.Count > 0)],
                [.. inVersion.Select(d => d.Item)]);
        }).ToList();
        return new(columns, series);
    }

    /// <summary>The distinct versions in release order: "" first, then by their numbers part by part (5.0.10 after 5.0.9).</summary>
    private static List<string> Versions(IEnumerable<string> versions) =>
        [.. versions.Distinct(StringComparer.OrdinalIgnoreCase).Order(Comparer<string>.Create(CompareVersions))];

    private static int CompareVersions(string a, string b)
    {
        var x = a.Split('.', '_', '-', ' ');
        var y = b.Split('.', '_', '-', ' ');
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            var order = int.TryParse(x[i], out var m) && int.TryParse(y[i], out var n)
                ? m.CompareTo(n) : string.Compare(x[i], y[i], StringComparison.OrdinalIgnoreCase);
            if (order != 0) return order;
        }
        return x.Length.CompareTo(y.Length);
    }

    private static int? YearOf(string? created) =>
        created is { Length: >= 4 } && int.TryParse(created[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var year) ? year : null;

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
