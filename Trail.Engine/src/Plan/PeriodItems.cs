using Trail.Engine.Para;
using Trail.Engine.Money;

namespace Trail.Engine.Plan;

/// <summary>One money item on the period — a cost pulled together from the purchases, the
/// bills and the recurring costs so the chart can place each on its day.</summary>
public sealed record PeriodSpend(
    SpendKind Kind, string Title, string Date, string? Category, decimal? Amount, string? Currency, object Record);

/// <summary>A goal or project deadline landing inside the period.</summary>
public sealed record DeadlineItem(string Kind, string Title, string Path, string Deadline);

/// <summary>
/// Pulls the period's own money lines and deadlines together for the chart — purchases the
/// period paid for, each bill and each occurrence of a recurring cost inside the window.
/// Read-only: this places nothing.
/// </summary>
public static class PeriodItems
{
    /// <summary>
    /// The period's money lines in the window — a purchase on its date, a bill on its period
    /// date, a recurring cost on each occurrence of its pattern. Cancelled bills and
    /// cancelled or refunded purchases are left out.
    /// </summary>
    public static IReadOnlyList<PeriodSpend> Spend(
        IEnumerable<Purchase> purchases, IEnumerable<Bill> bills, IEnumerable<RecurringCost> recurring,
        string from, string to, DateOnly today, int dueSoonDays = 7)
    {
        // Bills are walked twice, once to place them and once to build the billed set, so the
        // sequence is materialised once.
        var billList = bills.ToList();
        var items = new List<PeriodSpend>();
        foreach (var p in purchases)
        {
            // Purchases are skipped on status before the date test, so a cancelled purchase never
            // shows even when dated in the window.
            if (p.Status is PurchaseStatus.Cancelled or PurchaseStatus.Returned)
            {
                continue;
            }
            if (InRange(p.Date, from, to))
            {
                // The recorded amount, else the total computed from the purchase.
                items.Add(new PeriodSpend(
                    SpendKind.Purchase, p.Title, p.Date, p.Category,
                    p.Amount ?? Purchases.ComputedTotalOf(p), p.Currency, p));
            }
        }
        foreach (var b in billList)
        {
            if (Bills.StatusOf(b, today, dueSoonDays) == BillStatus.Cancelled)
            {
                continue;
            }
            // A bill without a period date falls out through InRange, which rejects null.
            var day = Bills.PeriodDate(b);
            if (InRange(day, from, to))
            {
                items.Add(new PeriodSpend(SpendKind.Bill, b.Title, day!, b.Category, b.Amount, b.Currency, b));
            }
        }
        // Where a bill records a recurring cost's title on the date the cost's pattern put it,
        // the periodic cost is that bill — placing it too would count the money twice.
        var billed = billList
            .Where(b => b.RecurringTitle is { Length: > 0 } && Bills.PeriodDate(b) is not null)
            .Select(b => b.RecurringTitle + "@" + Bills.PeriodDate(b))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var r in recurring)
        {
            foreach (var occurrence in RecurringCosts.OccurrencesBetween(r, from, to))
            {
                // The match is on exact title and date text; a bill on another day leaves the
                // occurrence placed as well.
                if (billed.Contains(r.Title + "@" + occurrence.Date))
                {
                    continue;
                }
                items.Add(new PeriodSpend(
                    SpendKind.Recurring, r.Title, occurrence.Date, r.Category,
                    occurrence.Amount, occurrence.Currency, r));
            }
        }
        // Ordinal date order keeps yyyy-MM-dd strings chronological; same-day items fall back to
        // title order.
        return [.. items.OrderBy(i => i.Date, StringComparer.Ordinal).ThenBy(i => i.Title, StringComparer.InvariantCulture)];
    }

    /// <summary>
    /// The spend items no live bill already stands for — a purchase that a bill which is not
    /// cancelled settles is left out, so its money shows once. Read-only like
    /// <see cref="Spend"/>.
    /// </summary>
    public static IReadOnlyList<PeriodSpend> Payments(
        IEnumerable<PeriodSpend> spend, IEnumerable<Bill> bills, DateOnly today)
    {
        // A fixed seven-day window is used here, unlike the caller-supplied one in Spend.
        var settling = bills.Where(b => Bills.StatusOf(b, today, 7) != BillStatus.Cancelled).ToList();
        // Only purchase items can be dropped; bill and recurring items always pass through.
        return [.. spend.Where(i => i.Record is not Purchase p || !settling.Any(b => Bills.Settles(b, p)))];
    }

    /// <summary>A deadline inside the window — every goal or project, neither archived nor
    /// finished, whose deadline falls between the two dates.</summary>
    public static IReadOnlyList<DeadlineItem> Deadlines(ParaBoard board, string from, string to)
    {
        var items = new List<DeadlineItem>();
        // Goals come before projects, and the list is left in that order rather than sorted by
        // deadline.
        items.AddRange(board.Goals
            .Where(g => !g.Archived && !ParaStatuses.IsFinished(g.Note.Status) && InRange(g.Note.Deadline, from, to))
            .Select(g => new DeadlineItem("goal", g.Title, g.Path, g.Note.Deadline!)));
        items.AddRange(board.Projects
            .Where(p => !p.Archived && !ParaStatuses.IsFinished(p.Note.Status) && InRange(p.Note.Deadline, from, to))
            .Select(p => new DeadlineItem("project", p.Title, p.Path, p.Note.Deadline!)));
        return [.. items];
    }

    /// <summary>
    /// Ordinal comparison matches calendar order only for same-length yyyy-MM-dd text; both ends of
    /// the window are inclusive.
    /// </summary>
    private static bool InRange(string? day, string from, string to) =>
        day is not null && string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, to) <= 0;
}
