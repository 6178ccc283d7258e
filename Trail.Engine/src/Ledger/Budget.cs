using System.Globalization;
using System.Text.RegularExpressions;

namespace Trail.Engine.Ledger;

/// <summary>Budget math over <see cref="AccountBudgetLine"/>s: a line expanded
/// over the twelve months, the whole-year overview, a month's planned figures
/// measured against the actual movement of its accounts
/// (<see cref="MeasureBudgetMonth"/>), the closed-month clamp
/// (<see cref="ClampClosedThrough"/>) and a budget's bare year
/// (<see cref="BudgetYearOf"/>). Everything returns a new value.</summary>
public static partial class Budget {
    /// <summary>Months per grid slot: a monthly line every month, a quarterly
    /// line every third, a semiannual line every sixth.</summary>
    private static int? StrideOf(BudgetRhythm rhythm)
    {
        return rhythm switch
        {
            BudgetRhythm.Monthly => 1,
            BudgetRhythm.Quarterly => 3,
            BudgetRhythm.Semiannual => 6,
            _ => null
        };
    }

    /// <summary>A budget line's twelve cells — Jan..Dec, zeros outside the
    /// line's months (<c>FromMonth</c>..<c>ToMonth</c>, default everywhere):
    /// a weekly line carries its amount times 52/12 every in-range month, a
    /// monthly line its amount every in-range month, a quarterly/semiannual
    /// line its amount every 3rd/6th month in step with its anchor
    /// (<c>StartMonth</c>, else <c>FromMonth</c>), any other line its amount
    /// once at its anchor; an override replaces any month.</summary>
    public static IReadOnlyList<decimal> ExpandBudgetLine(AccountBudgetLine line)
    {
        decimal[] grid = new decimal[12];
        // A StartMonth or FromMonth outside 1..12 is pulled to the nearest edge rather than
        // rejected, so a 0 anchors January and a 13 December.
        int anchor = ClampMonth(line.StartMonth ?? line.FromMonth ?? 1);
        if (line.Rhythm == BudgetRhythm.Weekly)
        {
            // A weekly amount of 100 gives 100 * 52 / 12 = 433.333..., rounded to 433.33 in every
            // month before the range mask clears the months outside it.
            Array.Fill(grid, Balances.RoundCents(line.Amount * 52m / 12m));
        }
        else
        {
            int? stepped = StrideOf(line.Rhythm);
            if (stepped is not int stride)
            {
                grid[anchor - 1] = line.Amount;
            }
            else
            {
                // The upward pass starts at the anchor itself; an anchor of 12 with stride 3 sets
                // only December here and leaves the rest to the downward pass.
                for (int month = anchor; month <= 12; month += stride) grid[month - 1] = line.Amount;
                // The downward pass fills the months before the anchor in the same step, so a
                // quarterly line anchored in May lands on Feb, May, Aug and Nov.
                for (int month = anchor - stride; month >= 1; month -= stride) grid[month - 1] = line.Amount;
            }
        }

        for (int month = 1; month <= 12; month++)
        {
            // The range mask runs after every rhythm has filled its cells, so an anchor outside
            // the from/to range leaves that line all zeros.
            if (!InBudgetRange(line, month)) grid[month - 1] = 0m;
        }
        // Overrides come after the mask, so an override can put a figure into a month the range
        // excluded; months outside 1..12 are dropped silently.
        foreach ((int month, decimal value) in line.Overrides)
        {
            if (month >= 1 && month <= 12) grid[month - 1] = Balances.RoundCents(value);
        }
        // Every cell is rounded again so that an unrounded monthly or quarterly amount still comes
        // out in cents.
        return [.. grid.Select(Balances.RoundCents)];
    }

    /// <summary>Whether a month (1..12) is inside a line's from/to range —
    /// default everywhere; a range given as from greater than to wraps past
    /// the year boundary.</summary>
    public static bool InBudgetRange(AccountBudgetLine line, int month)
    {
        int from = ClampMonth(line.FromMonth ?? 1);
        int to = ClampMonth(line.ToMonth ?? 12);
        // From greater than to wraps: from 11 to 2 covers Nov, Dec, Jan and Feb; equal bounds
        // cover that single month.
        if (from > to) return month >= from || month <= to;
        return month >= from && month <= to;
    }

    /// <summary>Whether the line's range leaves out any month at all.</summary>
    public static bool HasBudgetRange(AccountBudgetLine line)
    {
        for (int month = 1; month <= 12; month++)
        {
            if (!InBudgetRange(line, month)) return true;
        }
        return false;
    }

    /// <summary>Every line expanded per month, rows and year totals — the
    /// whole-year overview's math.</summary>
    public static BudgetYearOverview BudgetYear(IEnumerable<AccountBudgetLine> lines)
    {
        List<BudgetYearRow> rows = lines.Select(line =>
        {
            IReadOnlyList<decimal> months = ExpandBudgetLine(line);
            return new BudgetYearRow(line, months, Balances.RoundCents(months.Sum()));
        }).ToList();
        decimal[] totals = new decimal[12];
        foreach (BudgetYearRow row in rows)
        {
            for (int index = 0; index < 12; index++)
            {
                totals[index] = Balances.RoundCents(totals[index] + row.Months[index]);
            }
        }
        return new BudgetYearOverview(rows, totals, Balances.RoundCents(rows.Sum(static row => row.Total)));
    }

    /// <summary>Whether a budget line's account says it is a transfer — over
    /// an asset or liability account.</summary>
    public static bool IsTransferLine(AccountBudgetLine line, IReadOnlyDictionary<int, Account> byNumber)
    {
        return byNumber.TryGetValue(line.Account, out Account? account)
            && (account.Kind == AccountKind.Asset || account.Kind == AccountKind.Liability);
    }

    /// <summary>The calendar month's date range: its first and its last day
    /// as <c>YYYY-MM-DD</c>.</summary>
    public static (string From, string To) MonthRange(int year, int month)
    {
        // Day 1 of January plus month months, less one day, is the last day of the month asked
        // for; month 2 of a leap year gives 29. A month outside 1..12 throws inside AddMonths or
        // yields the wrong month.
        int days = new DateOnly(year, 1, 1).AddMonths(month).AddDays(-1).Day;
        string prefix = $"{year.ToString(CultureInfo.InvariantCulture)}-{Pad2(month)}";
        return ($"{prefix}-01", $"{prefix}-{Pad2(days)}");
    }

    /// <summary>The month's planned figures per account against the actual
    /// each account moved over the month — transfer lines carry no plan;
    /// income and expense accounts without a plan but with movement are
    /// listed apart and count toward the actual result only.</summary>
    public static BudgetMeasure MeasureBudgetMonth(
        IEnumerable<AccountBudgetLine> lines,
        IReadOnlyCollection<Account> accounts,
        IReadOnlyCollection<Posting> postings,
        int year,
        int month)
    {
        (string from, string to) = MonthRange(year, month);
        Dictionary<int, Account> byNumber = Balances.LastByNumber(accounts);
        // Clamped like the anchor, so month 0 reads January's cell while the from/to range still
        // comes from the unclamped month.
        int index = ClampMonth(month) - 1;

        // One row per account, several budget lines on it folded into one
        // planned figure; transfer lines are left out.
        List<int> groupOrder = [];
        Dictionary<int, (decimal Planned, List<string> Labels)> grouped = [];
        foreach (AccountBudgetLine line in lines)
        {
            // A transfer line is skipped before its account is grouped, so an asset or liability
            // account with only transfer lines gets no row and, since it is neither income nor
            // expense, no planless row either.
            if (IsTransferLine(line, byNumber)) continue;
            if (!grouped.TryGetValue(line.Account, out (decimal Planned, List<string> Labels) bucket))
            {
                bucket = (0m, new List<string>());
                // The order of first appearance among the lines is kept for the derived rows; the
                // planless rows are sorted by number instead.
                groupOrder.Add(line.Account);
            }
            bucket.Planned = Balances.RoundCents(bucket.Planned + ExpandBudgetLine(line)[index]);
            string note = Chart.TrimJs(line.Note ?? "");
            if (note != "") bucket.Labels.Add(note);
            // The tuple is a value copy, so it has to be written back; the label list is shared by
            // reference, but the planned sum would be lost without this store.
            grouped[line.Account] = bucket;
        }

        // Actual = raw movement of the account over the month.
        List<BudgetMeasureRow> derived = groupOrder.Select(number =>
        {
            (decimal planned, List<string> labels) = grouped[number];
            Account? account = byNumber.GetValueOrDefault(number);
            // A line whose account number is not in the chart still gets a row, with an actual of
            // zero and a null account that counts as a non-income kind.
            decimal actual = account is null ? 0m : Balances.MovementBetween(postings, account, from, to);
            return new BudgetMeasureRow(account, number, planned, actual, LeftOf(account, planned, actual), string.Join(" · ", labels));
        }).ToList();

        // Planless income and expense rows with movement in the month.
        List<BudgetMeasureRow> balance = new();
        foreach (Account account in byNumber.Values)
        {
            if ((account.Kind == AccountKind.Income || account.Kind == AccountKind.Expense)
                && !grouped.ContainsKey(account.Number))
            {
                decimal actual = Balances.MovementBetween(postings, account, from, to);
                if (actual != 0m) balance.Add(new BudgetMeasureRow(account, account.Number, 0m, actual, LeftOf(account, 0m, actual), ""));
            }
        }

        decimal plannedResult = ResultOf(derived, static row => row.Planned);
        // The planless rows join only the actual result; the planned result covers the derived
        // rows alone, which have the only plans.
        decimal actualResult = ResultOf(derived.Concat(balance), static row => row.Actual);
        return new BudgetMeasure(year, month, from, to, derived, balance.OrderBy(static row => row.Number).ToList(), plannedResult, actualResult, Balances.RoundCents(actualResult - plannedResult));
    }

    /// <summary>Left to move: an income's actual less its plan, any other
    /// account's plan less its actual.</summary>
    private static decimal LeftOf(Account? account, decimal planned, decimal actual)
    {
        // The sign flips for income so that a positive figure always means room left: income 500
        // planned, 300 actual gives -200, expense 500 planned, 300 actual gives 200.
        return Balances.RoundCents(account?.Kind == AccountKind.Income ? actual - planned : planned - actual);
    }

    /// <summary>Result over a set of rows — an income counts plus, every
    /// other account minus — from the planned or the actual figure.</summary>
    private static decimal ResultOf(
        IEnumerable<BudgetMeasureRow> rows,
        Func<BudgetMeasureRow, decimal> figure)
    {
        return Balances.RoundCents(rows.Sum(row => row.Account?.Kind == AccountKind.Income ? figure(row) : -figure(row)));
    }

    /// <summary>The closed-month figure coerced into the grid's range —
    /// anything not a finite number counts as none (0).</summary>
    public static int ClampClosedThrough(double? value)
    {
        if (value is not double number || !double.IsFinite(number)) return 0;
        // Truncation comes before the clamp, so 3.9 gives 3 and -0.5 gives 0; NaN and infinities
        // have already returned 0.
        return (int)Math.Min(12, Math.Max(0, Math.Truncate(number)));
    }

    private static int ClampMonth(int month) => Math.Min(12, Math.Max(1, month));

    /// <summary>The year a budget's period names, when its period is a year
    /// alone (<c>YYYY</c>).</summary>
    public static int? BudgetYearOf(AccountBudget budget)
    {
        // A null period becomes an empty string, which the four-digit pattern never matches, so
        // the result is null.
        string trimmed = budget.Period is not { } period ? "" : Chart.TrimJs(period);
        return BareYear().IsMatch(trimmed)
            ? int.Parse(trimmed, CultureInfo.InvariantCulture)
            : null;
    }
    /// <summary>
    /// Exactly four ASCII digits and nothing else; a year with a month or a sign attached yields
    /// null.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{4}$")]
    private static partial Regex BareYear();

    /// <summary>Two digits of a month or day.</summary>
    internal static string Pad2(int n) => n >= 10 ? n.ToString(CultureInfo.InvariantCulture) : "0" + n.ToString(CultureInfo.InvariantCulture);
}

/// <summary>One violation a budget-book plan was skipped for — the sheet's
/// name and the spreadsheet row the violation points at.</summary>
public sealed record BudgetSkip(string Sheet, int Row, BudgetTrouble Trouble);

/// <summary>One budget line and the spreadsheet row that carries it.</summary>
public sealed record BookLine(AccountBudgetLine Line, int Row = 0);

/// <summary>One budget book's plan for one calendar year: the sheet's own
/// settings, every line with its row, and the fields/months the layout
/// carried.</summary>
public sealed record BookYear(int Year, string Sheet, IReadOnlyList<BookLine> Lines)
{
    public string? Currency { get; init; }
    public int? Via { get; init; }
    public bool HasCurrency { get; init; }
    public bool HasVia { get; init; }
    public int SettingsRow { get; init; }
    /// <summary>
    /// A sheet that names no fields or months defaults to every field and every month of the
    /// layout.
    /// </summary>
    public IReadOnlySet<string> Fields { get; init; } = BudgetWorkbook.AllFields;
    public IReadOnlySet<int> Months { get; init; } = BudgetWorkbook.AllMonths;
}

/// <summary>The reading of one or more budget books: its years, and the
/// plans that were skipped.</summary>
public sealed record BudgetBook(IReadOnlyList<BookYear> Years)
{
    public IReadOnlyList<BudgetSkip> Skipped { get; init; } = Array.Empty<BudgetSkip>();
}
