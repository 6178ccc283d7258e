namespace Trail.Engine.Plan;

/// <summary>
/// One bill that still stands open, for the upcoming-bills section on Today.
/// </summary>
public record BillDue(string Path, string Title, string? Company, decimal? Amount, string? Currency, string DueDate)
{
    /// <summary>
    /// The bills not paid, cancelled, entered as paid or outgoing that carry a due date.
    /// One parse decides all four filters.
    /// </summary>
    public static IReadOnlyList<BillDue> Unpaid(IEnumerable<(string Path, string Content)> records)
    {
        var result = new List<BillDue>();

        foreach (var (path, content) in records)
        {
            // Each record must be valid JSON; a malformed one throws here and ends the whole
            // listing, not just that bill.
            using var document = System.Text.Json.JsonDocument.Parse(content);
            var root = document.RootElement;

            // Only non-empty strings count, so an empty paidDate or a non-string status leaves the
            // bill open.
            if (Text(root, "paidDate") is not null || Text(root, "statedStatus") == "cancelled"
                || Text(root, "paymentEntered") is not null || Text(root, "direction") == "outgoing")
                continue;

            if (Text(root, "dueDate") is not { } dueDate)
                continue;

            // Amount is taken only when stored as a JSON number; a quoted amount becomes null.
            var amount = root.TryGetProperty("amount", out var amountNode)
                         && amountNode.ValueKind == System.Text.Json.JsonValueKind.Number
                ? amountNode.GetDecimal()
                : (decimal?)null;

            result.Add(new BillDue(
                path,
                Text(root, "title") ?? path,
                Text(root, "companyTitle"),
                amount,
                Text(root, "currency"),
                dueDate));
        }

        return result;
    }

    private static string? Text(System.Text.Json.JsonElement record, string name)
    {
        // Empty strings and non-string values both read as absent, so callers test null alone.
        return record.TryGetProperty(name, out var node)
            && node.ValueKind == System.Text.Json.JsonValueKind.String
            && node.GetString() is { Length: > 0 } value
                ? value
                : null;
    }
}
