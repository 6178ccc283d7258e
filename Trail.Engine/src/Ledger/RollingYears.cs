/*
 * Builds a twelve-month view of a budget year. Months up to the closed month show booked figures
 * taken from postings, and later months show budget amounts. Budget lines are first expanded into
 * monthly plans per account. Lines with a balance-sheet contra also become planned changes to the
 * asset or liability balances involved, while counterparts with no such contra accumulate as
 * unassigned. Income and expense trees are then folded into activity groups and asset and
 * liability trees into balance groups, and a net position is rolled forward month by month. When a
 * previous year with open months is given, its rolling year is computed first and its December
 * balances become this year's opening.
 */
using Trail.Engine.Ledger;

namespace Trail.Engine.Ledger;

/// <summary>
/// Builds the rolling budget year: actual figures for the closed months, budgeted figures projected for the rest.
/// </summary>
public static class RollingYears
{
    /// <summary>
    /// The "none planned here" row.
    /// </summary>
    private static decimal[] Zeros()
    {
        // Each call returns a fresh array, so each caller owns its row. AddInto mutates rows in
        // place, so sharing one array would mix amounts between accounts.
        return new decimal[12];
    }

    /// <summary>
    /// Sum decimals with cents rounding.
    /// </summary>
    /// <param name="values">The decimal values to sum up.</param>
    /// <returns>Sum of the input values, rounded to cents.</returns>
    private static decimal Sum(IEnumerable<decimal> values)
    {
        // Rounding happens once, on the total, not on each term.
        return Balances.RoundCents(values.Sum());
    }

    /// <summary>
    /// Add amounts to other amounts elementwise. Months missing from the values count as zero.
    /// </summary>
    /// <param name="target">The target amount array where values should be added to.</param>
    /// <param name="values">Source of values that are added into target array.</param>
    private static void AddInto(decimal[] target, IReadOnlyList<decimal> values)
    {
        for (int month = 0; month < 12; month++)
        {
            // A shorter source is padded with zero, and entries past the twelfth are ignored. Each
            // month is rounded after the addition, so the target stays at cent precision as rows
            // accumulate.
            target[month] = Balances.RoundCents(target[month] + (month < values.Count ? values[month] : 0m));
        }
    }

    /// <summary>
    /// Whether the account is a balance sheet account (asset or liability).
    /// </summary>
    /// <param name="account">The account to check; null is no balance sheet account.</param>
    /// <returns>True for asset and liability accounts.</returns>
    private static bool IsBalanceKind(Account? account)
    {
        // The null-conditional makes a null account false; income and expense accounts are false
        // as well.
        return account?.Kind is AccountKind.Asset or AccountKind.Liability;
    }

    /// <summary>
    /// Computes the rolling year from the budget lines and the postings.
    /// </summary>
    /// <param name="lines">Budget lines to process to this rolling year.</param>
    /// <param name="accounts">Account numbers.</param>
    /// <param name="postings">The posting data.</param>
    /// <param name="year">Year of the rolling year.</param>
    /// <param name="closedThrough">Month up to which actual figures are used; everything after is forecast from the budget.</param>
    /// <param name="options">Currency conversion, default contra account and the previous budget year.</param>
    /// <returns>RollingYear.</returns>
    public static RollingYear RollingYear(
        IReadOnlyList<AccountBudgetLine> lines,
        IReadOnlyCollection<Account> accounts,
        IReadOnlyCollection<Posting> postings,
        int year,
        int closedThrough,
        RollingYearOptions? options = null)
    {
        // Subtracts expenses from income month by month. The number of months comes from the first
        // list, so the second must be at least as long; both come from FoldFlow rows of twelve.
        static decimal[] ResultOf(IReadOnlyList <decimal> id, IReadOnlyList <decimal> @is) => id
            .Select((value, index) => Balances.RoundCents(value - @is[index]))
            .ToArray();

        // Default options mean the identity conversion, no default contra and no previous year.
        options ??= new RollingYearOptions();
        // Used below as the count of closed months: a month index below it, or a month number up
        // to it, takes actual figures.
        int closed = Budget.ClampClosedThrough(closedThrough);
        // The identity conversion never returns null, so without a converter every actual amount
        // counts as complete.
        Func<decimal, string, decimal?> convert = options.Convert ?? Same;

        // Several lines on one account add into the same row, so two lines of 100 in January plan
        // 200.
        Dictionary<int, decimal[]> planByAccount = new();

        foreach (AccountBudgetLine line in lines)
        {
            if (!planByAccount.TryGetValue(line.Account, out decimal[] own))
            {
                own = Zeros();
                planByAccount[line.Account] = own;
            }

            AddInto(own, Budget.ExpandBudgetLine(line));
        }

        Dictionary<int, Account> byNumber = Balances.LastByNumber(accounts);
        int? defaultVia = options.Via;

        // planned holds changes to asset and liability balances by account number, and
        // contraPlanned holds counterparts with no balance-sheet contra. The sorted set keeps the
        // reported unknown numbers free of duplicates and in ascending order.
        Dictionary<int, decimal[]> planned = new();
        decimal[] contraPlanned = Zeros();
        SortedSet<int> unknown = new();

        void addBalanceChange(Account target, bool debited, IReadOnlyList<decimal> amounts)
        {
            // Parsed as (Kind == Asset) == debited, so a debit raises an asset and a credit raises
            // a liability; the other two cases negate the amounts. Example: an expense of 100 with
            // a bank asset as contra credits the bank (debited false), so grows is false and the
            // bank row gets -100.
            bool grows = target.Kind == AccountKind.Asset == debited;
            if (!planned.TryGetValue(target.Number, out decimal[] own))
            {
                own = Zeros();
                planned[target.Number] = own;
            }

            AddInto(own, amounts.Select(amount => grows ? amount : -amount).ToArray());
        }

        foreach (AccountBudgetLine line in lines)
        {
            // A line on an account that is not in the chart is reported in missing and skipped
            // here, though the first pass already put its amounts into planByAccount.
            if (!byNumber.TryGetValue(line.Account, out Account? subject))
            {
                unknown.Add(line.Account);
                continue;
            }


            // A contra on the line itself takes precedence over the default from the options.
            int? checkedContraNumber = line.Via ?? defaultVia;
            Account? contra = checkedContraNumber is null
                ? null
                : byNumber.GetValueOrDefault(checkedContraNumber.Value);

            // A contra number that is absent from the chart or names an income or expense account
            // is reported, but the line still counts, and its counterpart goes to the unassigned
            // row.
            if (checkedContraNumber is int number && !IsBalanceKind(contra))
            {
                unknown.Add(number);
            }

            IReadOnlyList<decimal> amounts = Budget.ExpandBudgetLine(line);
            // Only income lines are credits; expense, asset and liability lines are debits on
            // their own account.
            bool debited = subject.Kind != AccountKind.Income;

            
            // Income and expense subjects change balances only through their contra.
            if (IsBalanceKind(subject))
            {
                addBalanceChange(subject, debited, amounts);
            }

            if (contra is not null && IsBalanceKind(contra))
            {
                addBalanceChange(contra, !debited, amounts);
            }
            else
            {
                // The counterpart keeps the sign of its effect on funds: an expense of 100 lowers
                // the unassigned row by 100, and income of 100 raises it.
                AddInto(contraPlanned, amounts.Select(amount => debited ? -amount : amount).ToArray());
            }
        }

        IReadOnlyList<int> missing = [.. unknown];

        // RollingAccountOf captures planByAccount, postings, closed and convert, and the static
        // fold receives it as the row factory.
        RollingGroup income = FoldFlow(Chart.AccountTree(accounts, AccountKind.Income), RollingAccountOf);
        RollingGroup expenses = FoldFlow(Chart.AccountTree(accounts, AccountKind.Expense), RollingAccountOf);
        decimal[] resultForecast = ResultOf(income.Forecast, expenses.Forecast);
        decimal[] resultPlan = ResultOf(income.Plan, expenses.Plan);

        RollingResult result = new(resultForecast, resultPlan, Sum(resultForecast), Sum(resultPlan),
            Balances.RoundCents(Sum(resultForecast) - Sum(resultPlan)));

        // The last day of the previous year as year-month-day text, formatted with the invariant
        // culture. It is the cut-off for opening balances when no carried year exists.
        string yearEnd = (year - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "-12-31";
        PreviousBudgetYear? previous = options.Previous;
        // Only a previous year with open months is recomputed. The inner call passes no Previous,
        // so recursion is one level deep. Otherwise opening balances come from postings at
        // yearEnd.
        RollingYear? carried = previous is not null && Budget.ClampClosedThrough(previous.ClosedThrough) < 12
            ? RollingYear(previous.Lines, accounts, postings, year - 1, previous.ClosedThrough,
                new RollingYearOptions { Convert = convert, Via = previous.Via })
            : null;

        Dictionary<int, RollingBalanceAccount> carriedBalances = new();
        if (carried is not null)
        {
            // Assets are collected before liabilities, so a number present in both keeps the
            // liability row.
            CollectBalances(carried.Assets, carriedBalances);
            CollectBalances(carried.Liabilities, carriedBalances);
        }

        // The carried year's December unassigned amount continues into this year; without a
        // carried year it starts at zero.
        decimal unassignedOpening = carried?.Unassigned[11] ?? 0m;
        RollingBalanceGroup assets = FoldBalance(Chart.AccountTree(accounts, AccountKind.Asset), BalanceAccountOf);
        RollingBalanceGroup liabilities = FoldBalance(Chart.AccountTree(accounts, AccountKind.Liability), BalanceAccountOf);
        decimal openingCumulative = Balances.RoundCents(assets.Opening - liabilities.Opening + unassignedOpening);
        List<decimal> cumulative = new(12), unassigned = new(12);
        List<bool> closedInTotal = new(12);

        decimal lastCumulative = openingCumulative;
        decimal lastUnassigned = unassignedOpening;
        for (int month = 0; month < 12; month++)
        {
            // Closed months take the booked net of assets minus liabilities directly, and
            // unassigned drops to zero. Forecast accumulation therefore restarts from the last
            // closed month.
            if (month < closed)
            {
                lastCumulative = Balances.RoundCents(assets.Months[month] - liabilities.Months[month]);
                lastUnassigned = 0m;
                closedInTotal.Add(true);
            }
            else
            {
                // Each forecast month adds the planned result to the previous net and the planned
                // counterparts to unassigned. Example: a net of 5000 after closed March and a
                // planned April result of 300 give 5300.
                lastCumulative = Balances.RoundCents(lastCumulative + resultPlan[month]);
                lastUnassigned = Balances.RoundCents(lastUnassigned + contraPlanned[month]);
                closedInTotal.Add(false);
            }

            cumulative.Add(lastCumulative);
            unassigned.Add(month < closed ? 0m : lastUnassigned);
        }

        RollingNet net = new(openingCumulative, cumulative, closedInTotal);

        return new RollingYear(year, closed, income, expenses, result, assets, liabilities, net, carried is not null,
            unassigned, missing);

        static RollingGroup FoldFlow(AccountGroup group, Func<Account, RollingAccount?> row)
        {
            // Accounts whose row function returns null are dropped, and so are child groups left
            // without accounts or children, so empty branches disappear.
            List<RollingAccount> directAccounts = group.Accounts.Select(row).OfType<RollingAccount>().ToList();
            List<RollingGroup> childGroups = group.Children.Select(child => FoldFlow(child, row))
                .Where(child => child.Accounts.Count > 0 || child.Children.Count > 0).ToList();
            decimal[] forecast = Zeros();
            decimal[] plan = Zeros();

            foreach (RollingAccount entry in directAccounts)
            {
                AddInto(forecast, entry.Forecast);
                AddInto(plan, entry.Plan);
            }

            foreach (RollingGroup child in childGroups)
            {
                AddInto(forecast, child.Forecast);
                AddInto(plan, child.Plan);
            }

            decimal forecastTotal = Sum(forecast);
            decimal planTotal = Sum(plan);
            // The last argument counts direct accounts with incomplete actuals plus the counts
            // already held by the kept child groups.
            return new RollingGroup(group.Name, group.Path, directAccounts, childGroups, forecast, plan,
                forecastTotal, planTotal, Balances.RoundCents(forecastTotal - planTotal),
                directAccounts.Count(entry => !entry.InTotal) + childGroups.Sum(child => child.Missing));
        }

        // Asset and liability groups carry balances rather than activity: the balance
        // at the end of each closed month for real, the planned changes once the
        // forecast begins. A subtree nobody opened and that carries nothing folds away.
        static RollingBalanceGroup FoldBalance(AccountGroup group, Func<Account, RollingBalanceAccount?> row)
        {
            List<RollingBalanceAccount> directAccounts = group.Accounts.Select(row).OfType<RollingBalanceAccount>().ToList();
            List<RollingBalanceGroup> childGroups = group.Children.Select(child => FoldBalance(child, row))
                .Where(child => child.Accounts.Count > 0 || child.Children.Count > 0).ToList();
            // Opening is the sum of the direct accounts' carry-over and the child groups'
            // openings.
            decimal opening = Balances.RoundCents(directAccounts.Sum(entry => entry.Opening)
                                                  + childGroups.Sum(child => child.Opening));
            decimal[] months = Zeros();

            foreach (RollingBalanceAccount entry in directAccounts)
            {
                AddInto(months, entry.Months);
            }

            foreach (RollingBalanceGroup child in childGroups)
            {
                AddInto(months, child.Months);
            }

            return new RollingBalanceGroup(group.Name, group.Path, directAccounts, childGroups, opening, months);
        }

        // ReSharper disable InconsistentNaming
        RollingAccount? RollingAccountOf(Account account)
        {
            decimal[] planRow = planByAccount.GetValueOrDefault(account.Number) ?? Zeros();
            // The forecast overwrites closed months with actuals. Without the copy, the plan row
            // stored in planByAccount would be overwritten too.
            decimal[] forecast = (decimal[])planRow.Clone();
            bool actualsInTotal = true, hadMovement = false;
            // Month numbers run from 1, so month m writes index m-1.
            for (int month = 1; month <= closed; month++)
            {
                (string from, string until) = Budget.MonthRange(year, month);
                decimal movement = Balances.MovementBetween(postings, account, from, until);
                if (movement != 0m) hadMovement = true;
                decimal? amount = convert(movement, account.Currency);
                // A nonzero movement that cannot be converted counts as 0 and marks the account
                // incomplete. A zero movement never does, even if conversion returns null.
                if (amount is null && movement != 0m) actualsInTotal = false;
                forecast[month - 1] = amount is null ? 0m : Balances.RoundCents((decimal)amount);
            }

            bool planned = planByAccount.ContainsKey(account.Number);
            // An account that is neither planned nor booked yields null and is dropped by
            // FoldFlow.
            if (!planned && !hadMovement) return null;

            decimal actualSum = Sum(forecast);
            decimal planSum = Sum(planRow);
            return new RollingAccount(account, forecast, [.. planRow],
                actualSum, planSum, Balances.RoundCents(actualSum - planSum), actualsInTotal, planned);
        }

        RollingBalanceAccount? BalanceAccountOf(Account account)
        {
            bool inTotal = true;

            decimal carryOver;
            // With a carried year, the opening is that year's December balance for the account. An
            // account absent there opens at 0 and stays complete.
            if (carried is not null)
            {
                RollingBalanceAccount? entry = carriedBalances.GetValueOrDefault(account.Number);
                carryOver = entry?.Months[11] ?? 0m;
                if (entry is not null && !entry.InTotal)
                {
                    inTotal = false;
                }
            }
            else
            {
                // Without a carried year, the opening is the converted booked balance at yearEnd,
                // and a failed conversion marks the row incomplete.
                decimal? carriedBalance = valueAt(yearEnd);
                if (carriedBalance is null)
                {
                    inTotal = false;
                }

                carryOver = carriedBalance is not null
                    ? Balances.RoundCents(carriedBalance.Value)
                    : 0m;
            }
            
            // Forecast months are driven by the balance changes collected in planned, not by
            // planByAccount.
            decimal[] planRow = planned.GetValueOrDefault(account.Number) ?? Zeros();
            List<decimal> months = new(12);
            decimal running = carryOver;

            for (int month = 1; month <= 12; month++)
            {
                if (month <= closed)
                {
                    // Takes the balance on the last day of the month.
                    string until = Budget.MonthRange(year, month).To;
                    decimal? closing = valueAt(until);
                    if (closing is null)
                    {
                        inTotal = false;
                    }

                    // A closed month replaces the running value with the booked balance, and an
                    // unconvertible balance becomes 0.
                    running = closing is not null
                        ? Balances.RoundCents(closing.Value)
                        : 0m;
                }
                else
                {
                    // Example: carry-over 1000, closed through month 2, booked February 900,
                    // planned March change +50 gives March 950. An April with no plan stays at
                    // 950.
                    running = Balances.RoundCents(running + planRow[month - 1]);
                }

                months.Add(running);
            }
            
            // An account that stays at zero all year with complete figures is left out.
            return carryOver == 0m && months.All(value => value == 0m) && inTotal
                ? null
                : new RollingBalanceAccount(account, carryOver, months, inTotal);

            decimal? valueAt(string on)
            {
                decimal balance = Balances.BalanceAt(postings, account, on);
                // A zero balance skips conversion, so it can never mark the row incomplete.
                return balance != 0
                    ? convert(balance, account.Currency)
                    : 0m;
            }
        }
    }

    /// <summary>
    /// Carry every balance row in the subtree into a flat lookup.
    /// </summary>
    /// <param name="group">Balance group to carry over.</param>
    /// <param name="into">Dictionary for balance lookup.</param>
    private static void CollectBalances(RollingBalanceGroup group, Dictionary<int, RollingBalanceAccount> into)
    {
        foreach (RollingBalanceAccount account in group.Accounts)
        {
            // A later row with the same number replaces an earlier one.
            into[account.Account.Number] = account;
        }

        foreach (RollingBalanceGroup child in group.Children)
        {
            CollectBalances(child, into);
        }
    }

    /// <summary>Identity conversion, used when no currency conversion is given.</summary>
    private static readonly Func<decimal, string, decimal?> Same
        = (decimal amount, string _) => amount;
    // ReSharper restore InconsistentNaming
}
