using System.Text.Json;
using Trail.Engine.Ledger;
using Trail.Engine.Seed;

namespace Trail.Engine.Money;

/// <summary>One dated step of a rendered recurring cost.</summary>
/// <param name="Date">Occurrence date as a zero-padded ISO day.</param>
/// <param name="Amount">The cost's steady per-occurrence amount, or nil.</param>
/// <param name="Currency">The cost's ISO currency, or nil when unset.</param>
public sealed record Occurrence(string Date, decimal? Amount, string? Currency);

/// <summary>A recurring cost's projected outflow over a window.</summary>
/// <param name="Amount">Occurrences times amount rounded to cents, or nil.</param>
/// <param name="Count">The number of rendered occurrences.</param>
public sealed record ProjectedTotal(decimal? Amount, int Count);

/// <summary>The fields a recurring cost contributes to a record it is from.</summary>
/// <param name="CompanyTitle">The provider's title, nil when the cost names none.</param>
/// <param name="AreaTitle">The area the cost sits under, nil when it sits at a provider's root.</param>
/// <param name="Category">The cost's category, nil when it has none.</param>
/// <param name="Amount">The cost's amount, nil when it has none.</param>
/// <param name="Currency">The cost's ISO currency, nil when unset.</param>
/// <param name="Account">The local id of the cost's account, nil when none.</param>
public sealed record RecurringInheritance(
    string? CompanyTitle,
    string? AreaTitle,
    string? Category,
    decimal? Amount,
    string? Currency,
    int? Account);

/// <summary>
/// A recurring cost: a standing obligation, a bill charged on a schedule. One record of
/// the Money domain.
/// </summary>
public sealed record RecurringCost
{
    /// <summary>The recurring cost title, the charge name, and its record slug.</summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// The provider title as written on the record, nil when the cost names none.
    /// A recurring cost belongs to a provider like the other Money records.
    /// </summary>
    public string? CompanyTitle { get; init; }

    /// <summary>The area title, meaningful only alongside <see cref="CompanyTitle"/>.</summary>
    public string? AreaTitle { get; init; }

    /// <summary>The category title, <c>category/&lt;title&gt;</c> path or bare title, nil when none.</summary>
    public string? Category { get; init; }

    /// <summary>The steady per-occurrence amount, or nil.</summary>
    public decimal? Amount { get; init; }

    /// <summary>The ISO currency of <see cref="Amount"/>, or nil when unset.</summary>
    public string? Currency { get; init; }

    /// <summary>The schedule cadence. <see cref="RecurringCadence.Once"/> is a one-off occurrence.</summary>
    public RecurringCadence Cadence { get; init; } = RecurringCadence.Monthly;

    /// <summary>The repetition multiplier on the cadence.</summary>
    public int Interval { get; init; } = 1;

    /// <summary>The start date as a zero-padded ISO day, nil when not written.</summary>
    public string? StartDate { get; init; }

    /// <summary>The end date as a zero-padded ISO day, or nil.</summary>
    public string? EndDate { get; init; }

    /// <summary>The lifecycle status; only <see cref="RecurringStatus.Active"/> costs render.</summary>
    public RecurringStatus Status { get; init; } = RecurringStatus.Active;

    /// <summary>Paths of documents kept with the cost.</summary>
    public IReadOnlyList<string> DocumentPaths { get; init; } = [];

    /// <summary>The local id of the account the cost leaves from, or nil.</summary>
    public int? Account { get; init; }

    /// <summary>Free-text external reference, or nil.</summary>
    public string? Reference { get; init; }

    /// <summary>Projects a recurring cost record onto the inheriting tier it contributes.</summary>
    /// <returns>The cost's company, area, category, amount, currency and account.</returns>
    public RecurringInheritance ToInheritance() =>
        new(CompanyTitle, AreaTitle, Category, Amount, Currency, Account);

    /// <summary>Decodes every recurring-cost object of a Trail Seed folder, in file order.</summary>
    /// <param name="folder">The seed folder to decode.</param>
    /// <returns>The decoded recurring costs.</returns>
    public static IReadOnlyList<RecurringCost> From(SeedFolder folder) =>
    [
        .. folder.Family("nodatrail", "recurring")
            .Select(entry => JsonSerializer.Deserialize<RecurringCost>(entry.Record, SeedFolder.Json)
                ?? throw new SeedException(entry.Path + ": recurring record is empty.")),
    ];
}

/// <summary>Occurrence rendering, projected totals and recurring-cost inheritance.</summary>
public static class RecurringCosts
{
    /// <summary>Upper bound on steps rendered per cost per view, bounding the scan.</summary>
    public const int MaxSteps = 512;

    /// <summary>
    /// The occurrences of a recurring cost between two dates, inclusive.
    /// </summary>
    /// <param name="cost">The recurring cost to render.</param>
    /// <param name="fromIso">The first visible date as a zero-padded ISO day.</param>
    /// <param name="toIso">The last visible date as a zero-padded ISO day.</param>
    /// <returns>
    /// The dated steps of the cost's step-function timeline inside the window, anchored at
    /// its start date and stepping by cadence times interval - monthly keeps the
    /// anchor's day-of-month, clamped into shorter months. Only an active cost with a real
    /// start date renders, the output is bounded by the explicit window and by at most
    /// <see cref="MaxSteps"/> steps, and an end date or a one-off cadence stops the
    /// scan. Occurrences carry the cost's steady per-occurrence amount.
    /// </returns>
    public static IReadOnlyList<Occurrence> OccurrencesBetween(
        RecurringCost cost, string fromIso, string toIso)
    {
        // A paused or ended cost, or a missing or unparsable start date, renders nothing rather
        // than failing.
        if (cost.Status != RecurringStatus.Active
            || string.IsNullOrEmpty(cost.StartDate)
            || IsoDays.ParseTitle(cost.StartDate) is not { } start)
        {
            return [];
        }
        // Ordinal comparison of zero-padded ISO days matches calendar order, so the cap is the
        // earlier of the end date and the window's last day.
        var cap = string.IsNullOrEmpty(cost.EndDate) || string.CompareOrdinal(cost.EndDate, toIso) >= 0
            ? toIso
            : cost.EndDate;
        // A cap before the window start means nothing can be visible, including an end date that
        // precedes the window.
        if (string.CompareOrdinal(cap, fromIso) < 0) return [];
        var monthsPerStep = MonthsPerStep(cost.Cadence);
        var occurrences = new List<Occurrence>();
        // MaxSteps bounds the loop even when the window is huge or the interval is zero or
        // negative, since such an interval never advances past the cap.
        for (var step = 0; step < MaxSteps; step += 1)
        {
            DateOnly? date;
            if (cost.Cadence != RecurringCadence.Weekly)
            {
                // Cadences with no month step, such as a one-off, render only the start date
                // itself.
                if (monthsPerStep is not { } months)
                {
                    date = start;
                }
                else
                {
                    // The product is formed in long and narrowed, so a large interval ends the
                    // scan instead of wrapping around; for example 511 steps times 12 months times
                    // an interval of 400000 exceeds int range.
                    if (Steps(step * (long)months * cost.Interval) is not { } totalMonths) break;
                    date = AddMonthsKeepingDay(start, totalMonths);
                }
            }
            else
            {
                // Weekly steps are counted in days from the start date, 7 times the interval per
                // step, so step 3 at interval 2 lands 42 days after the start.
                if (Steps(step * 7L * cost.Interval) is not { } days) break;
                date = IsoDays.Add(start, days);
            }
            // A nil date means the calendar range was passed, and later steps would only lie
            // further out, so the scan ends here.
            if (date is not { } at) break;
            var iso = IsoDays.Format(at);
            // Steps rise monotonically, so the first date past the cap ends the scan; dates before
            // the window are skipped but still counted as steps.
            if (string.CompareOrdinal(iso, cap) > 0) break;
            // Steps before the window still consume the step budget, so a start far before the
            // window can exhaust all 512 steps without reaching it.
            if (string.CompareOrdinal(iso, fromIso) >= 0)
            {
                occurrences.Add(new Occurrence(iso, cost.Amount, cost.Currency));
            }
            // A one-off renders at most once, even when its single date lies before the window.
            if (cost.Cadence == RecurringCadence.Once) break;
        }
        return occurrences;
    }

    /// <summary>
    /// The projected total of a recurring cost inside a window, occurrences times amount using
    /// the balances' cent rounding.
    /// </summary>
    /// <param name="cost">A recurring-cost record.</param>
    /// <param name="fromIso">The first visible date as a zero-padded ISO day.</param>
    /// <param name="toIso">The last visible date as a zero-padded ISO day.</param>
    /// <returns>
    /// The rendered window's projection: the occurrence count and the amount multiplied by
    /// it and rounded to cents, or nil when the cost has no amount or no occurrences.
    /// </returns>
    public static ProjectedTotal ProjectedTotalOf(RecurringCost cost, string fromIso, string toIso)
    {
        var occurrences = OccurrencesBetween(cost, fromIso, toIso);
        // The multiplication happens once on the total count and is rounded afterwards, so a cost
        // of 9.99 over 3 occurrences projects 29.97 without per-occurrence rounding drift.
        decimal? amount = occurrences.Count == 0 || cost.Amount is not { } each
            ? null
            : Balances.RoundCents(each * occurrences.Count);
        // The count is reported even when the amount is nil, so a cost with no amount still shows
        // how many times it falls due.
        return new ProjectedTotal(amount, occurrences.Count);
    }

    /// <summary>
    /// Resolves one hop of the inheritance chain, taking each field from a recurring-cost
    /// tier and falling back to the record's own value where the tier has none.
    /// </summary>
    /// <param name="current">The record's own effective values.</param>
    /// <param name="cost">A recurring-cost tier.</param>
    /// <param name="split">
    /// True resolves a split account, which deliberately does not inherit the tier's account.
    /// </param>
    /// <returns>
    /// The resulting values: every non-nil field of <paramref name="cost"/>, with nil fields
    /// filled from <paramref name="current"/>; a split keeps the record's own account.
    /// </returns>
    public static RecurringInheritance InheritFromRecurring(
        RecurringInheritance current,
        RecurringInheritance cost,
        bool split = false)
        => new(
            cost.CompanyTitle ?? current.CompanyTitle,
            cost.AreaTitle ?? current.AreaTitle,
            cost.Category ?? current.Category,
            cost.Amount ?? current.Amount,
            cost.Currency ?? current.Currency,
            split ? current.Account : cost.Account ?? current.Account);

    /// <summary>
    /// Resolves one hop of the inheritance chain from a recurring-cost record.
    /// </summary>
    /// <param name="current">The record's own effective values.</param>
    /// <param name="cost">A recurring-cost record, projected through its inheritance.</param>
    /// <param name="split">
    /// True resolves a split account, which deliberately does not inherit the tier's account.
    /// </param>
    /// <returns>
    /// The resulting values; see
    /// <see cref="InheritFromRecurring(RecurringInheritance, RecurringInheritance, bool)"/>.
    /// </returns>
    public static RecurringInheritance InheritFromRecurring(
        RecurringInheritance current,
        RecurringCost cost,
        bool split = false)
        => InheritFromRecurring(current, cost.ToInheritance(), split);

    /// <summary>Narrows a step count without overflow checks failing.</summary>
    /// <param name="count">The step count.</param>
    /// <returns>The count as an int, or nil when it does not fit.</returns>
    private static int? Steps(long count) => count is < int.MinValue or > int.MaxValue ? null : (int)count;

    /// <summary>
    /// Months between consecutive steps of a cadence.
    /// </summary>
    /// <param name="cadence">The schedule cadence.</param>
    /// <returns>The fixed month step, or nil for cadences that do not step by months.</returns>
    private static int? MonthsPerStep(RecurringCadence cadence) => cadence switch
    {
        RecurringCadence.Monthly => 1,
        RecurringCadence.Quarterly => 3,
        RecurringCadence.Semiannual => 6,
        RecurringCadence.Annual => 12,
        _ => null,
    };

    /// <summary>
    /// Adds whole months to a date, clamping the day into the target month so monthly
    /// steps from a 31st day never overflow and drift.
    /// </summary>
    /// <param name="date">The anchor date.</param>
    /// <param name="months">The month count to add.</param>
    /// <returns>The anchored date in the target month, or nil past the calendar range.</returns>
    private static DateOnly? AddMonthsKeepingDay(DateOnly date, int months)
    {
        try
        {
            // Stepping from the first of the month, then clamping, keeps every step anchored to
            // the start day rather than to the previous step, so a 31 January start gives 28 or 29
            // February, then 31 March, never a drifting 28th.
            var anchor = new DateOnly(date.Year, date.Month, 1).AddMonths(months);
            return new DateOnly(
                anchor.Year,
                anchor.Month,
                Math.Min(date.Day, DateTime.DaysInMonth(anchor.Year, anchor.Month)));
        }
        catch (ArgumentOutOfRangeException)
        {
            // Only a target month outside the DateOnly range reaches here; the day itself is
            // already clamped into the month.
            return null;
        }
    }
}
