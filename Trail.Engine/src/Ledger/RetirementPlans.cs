namespace Trail.Engine.Ledger;

/// <summary>Pure arithmetic for retirement plans.</summary>
///
/// <remarks>
/// <para>
/// A plan has two kinds of money. <b>Income and expenses</b> describe a single year: each one is
/// expanded to a monthly rhythm and summed to a year, and the year's surplus is income less expenses
/// and savings.
/// </para>
/// <para>
/// <b>Wealth</b> is what is left: the balances the groups stand at, at the end of every year. It is
/// <i>not</i> the income less the expenses. A plan can be ahead of expenses and still come to an end,
/// because money is paid into a pension fund, turned into capital and paid out, and none of that is
/// expense. So a year's surplus goes to cash, and what is paid between the groups is accounted between
/// the groups – a payment from a 3a fund into cash is an outflow against the one and an inflow to the
/// other, and the total neither grows nor shrinks.
/// </para>
/// <para>
/// <b>The debts are not a group to withdraw from</b>, and so are counted apart. No year ever needs to
/// be balanced for <c>Wealth</c> to mean something, so a negative cash means the household has run out
/// and has to borrow.
/// </para>
/// </remarks>
public static class RetirementPlans
{
    /// <summary>The years a plan reaches when nothing else is said.</summary>
    public const int DefaultYears = 5;

    /// <summary>The largest plan, in years. More is expansion arithmetic for no one.</summary>
    public const int MostYears = 30;

    /// <summary>The depth a plan rests on at the start – one more than its balance lines.</summary>
    public const int DefaultGroupDepth = 2;
    public static RetirementBlock BlockOf(RetirementLineKind kind) => kind switch
    {
        RetirementLineKind.Earnings or RetirementLineKind.Iv or RetirementLineKind.Ahv
            or RetirementLineKind.AhvCouple or RetirementLineKind.Bvg or RetirementLineKind.OtherIncome => RetirementBlock.Income,
        RetirementLineKind.ExpenseGroup or RetirementLineKind.OtherExpense => RetirementBlock.Expenses,
        RetirementLineKind.Pillar3a or RetirementLineKind.Amortisation => RetirementBlock.Savings,
        RetirementLineKind.Transfer => RetirementBlock.Transfers,
        _ => RetirementBlock.Capital,
    };

    /// <summary>Where a transfer comes from and where it goes, the default where none is said.</summary>
    public static (RetirementWealthGroup From, RetirementWealthGroup Into) TransferOf(RetirementLine line)
    {
        var from = line.From ?? RetirementWealthGroup.ShortTerm;
        // With no target given, money taken from long-term or from credits goes to cash, and
        // anything else goes to long-term.
        var into = line.Into ?? (from is RetirementWealthGroup.LongTerm or RetirementWealthGroup.Credits
            ? RetirementWealthGroup.ShortTerm : RetirementWealthGroup.LongTerm);
        return (from, into);
    }

    /// <summary>
    /// What one transfer does to the credits' balance: a sum paid into the credits is <c>-1</c> (paying
    /// them back), a sum taken out of them is <c>+1</c> (borrowing again), and anything else – a move
    /// within one group, or one that touches the mortgages – is <c>0</c>. A move into a mortgage is the
    /// amortisation, which has its own line.
    /// </summary>
    public static int CreditSign(RetirementLine line)
    {
        var (from, into) = TransferOf(line);
        // A transfer within one group changes nothing, and one touching the mortgages is left to
        // the amortisation line.
        if (from == into || from == RetirementWealthGroup.Mortgages || into == RetirementWealthGroup.Mortgages)
            return 0;
        if (into == RetirementWealthGroup.Credits)
            return -1;
        if (from == RetirementWealthGroup.Credits)
            return 1;
        return 0;
    }

    /// <summary>The group a capital payout is taken out of. Default: the 3a fund.</summary>
    public static RetirementWealthGroup WithdrawnFrom(RetirementLine line) =>
        line.From == RetirementWealthGroup.LongTerm ? RetirementWealthGroup.LongTerm : RetirementWealthGroup.Pillar3a;

    /// <summary>
    /// Lines a person owns. Those move with the plan's person selection – the rest belong to the
    /// household and are shown whoever is selected.
    /// </summary>
    public static bool IsPersonal(RetirementLineKind kind) => kind is
        RetirementLineKind.Earnings or RetirementLineKind.Iv or RetirementLineKind.Ahv
        or RetirementLineKind.Bvg or RetirementLineKind.Pillar3a or RetirementLineKind.PensionCapital
        or RetirementLineKind.Pillar3aCapital or RetirementLineKind.CapitalTax;

    /// <summary>The years a plan spans, starting with its first one.</summary>
    public static IReadOnlyList<int> YearsOf(RetirementPlanInfo plan) =>
        Enumerable.Range(plan.FirstYear, Math.Clamp(plan.Years, 1, MostYears)).ToList();

    /// <summary>One amount per plan year, with the growth, the rhythm and all overrides applied.</summary>
    public static IReadOnlyList<decimal> ExpandLine(RetirementLine line, RetirementPlanInfo plan)
    {
        var years = YearsOf(plan);
        // A month is counted as year * 12 + (month - 1), so ranges can be compared across year
        // ends. A line from April 2026 starts at 2026 * 12 + 3 = 24315. A missing start falls back
        // to January of the first plan year, and a missing end to December of the last.
        var first = (line.FromYear ?? years[0]) * 12 + Month(line.FromMonth, 1) - 1;
        var last = (line.ToYear ?? years[^1]) * 12 + Month(line.ToMonth, 12) - 1;
        var start = line.FromYear ?? years[0];
        var values = new decimal[years.Count];
        for (var i = 0; i < years.Count; i++)
        {
            var year = years[i];
            // An override stands for the whole year. It skips the line's range, growth and rhythm,
            // and it still applies in a year the line would not otherwise pay.
            if (line.Overrides.TryGetValue(year, out var overridden)) { values[i] = Balances.RoundCents(overridden); continue; }
            var months = 0;
            // This counts the months of this year that fall inside the line's range. A line
            // running from October gives 3 in its first year.
            for (var m = 0; m < 12; m++) { var at = year * 12 + m; if (at >= first && at <= last) months++; }
            // Years outside the range keep 0 from the array, so a Once line whose start year lies
            // outside the plan never pays.
            if (months == 0) continue;
            // Growth compounds from the line's own start year, not from the plan's first year. A
            // change of 2 gives 1.02 one year out and 1.0404 two years out.
            var factor = Factor(line.Change, year - start);
            // Monthly amounts are multiplied by the months paid. The thirteenth adds a twelfth of
            // those months, so 1000 a month over a full year gives 13000, and over 6 months gives
            // 6500. Any other rhythm treats the amount as yearly and prorates it, so 12000 over 3
            // months gives 3000.
            values[i] = Balances.RoundCents(line.Rhythm switch
            {
                // Once, in the year the line starts.
                RetirementRhythm.Once => year == start ? line.Amount : 0m,
                RetirementRhythm.Monthly => line.Amount * factor
                    * (months + (line.Thirteenth ? (decimal)months / 12 : 0m)),
                _ => line.Amount * factor * months / 12,
            });
        }
        return values;
    }

    /// <summary>Plans side by side, aligned on every year any of them spans.</summary>
    public static RetirementComparison Compare(IEnumerable<(RetirementPlanInfo Plan, IReadOnlyList<RetirementLine> Lines)> plans)
    {
        var overviews = plans.Select(p => (p.Plan, Overview: Overview(p.Plan, p.Lines))).ToList();
        var years = overviews.SelectMany(o => o.Overview.Years).Distinct().Order().ToArray();
        // The index is a year's offset from the plan's first year. Years a plan does not span are
        // null, not zero.
        IReadOnlyList<decimal?> Aligned(RetirementOverview overview, IReadOnlyList<decimal> values) =>
            years.Select(y => { var i = y - overview.Years[0]; return i < 0 || i >= values.Count ? (decimal?)null : values[i]; })
                .ToList();
        var rows = overviews.Select(o => new RetirementCompared(
            o.Plan,
            Aligned(o.Overview, o.Overview.Surplus),
            Aligned(o.Overview, o.Overview.Change),
            o.Overview.WealthEnd is { } wealth ? Aligned(o.Overview, wealth) : null,
            o.Overview.Surplus.Sum(),
            o.Overview.Change.Sum(),
            o.Overview.Totals.ToDictionary(t => t.Key, t => Aligned(o.Overview, t.Value)),
            o.Overview.Totals.ToDictionary(t => t.Key, t => t.Value.Sum()),
            o.Overview.Interest is { } interest ? Aligned(o.Overview, interest.Total) : null,
            o.Overview.Interest?.Total.Sum() ?? 0m)).ToList();
        return new RetirementComparison(years, rows);
    }

    /// <summary>Whether a line pays anything in the given month of a year.</summary>
    private static bool PaysIn(RetirementLine line, RetirementPlanInfo plan, int year, int month)
    {
        var years = YearsOf(plan);
        var first = (line.FromYear ?? years[0]) * 12 + Month(line.FromMonth, 1) - 1;
        var last = (line.ToYear ?? years[^1]) * 12 + Month(line.ToMonth, 12) - 1;
        var at = year * 12 + month;
        if (at < first || at > last) return false;
        var amount = line.Overrides.TryGetValue(year, out var stated) ? stated : line.Amount;
        return amount != 0;
    }

    public static RetirementOverview Overview(RetirementPlanInfo plan, IEnumerable<RetirementLine> lines,
        IReadOnlyCollection<string>? groups = null)
    {
        var years = YearsOf(plan);
        var rows = new List<RetirementRow>();
        // Lines that share block, kind, person and key are summed into one row. Every year is
        // rounded after each line is added.
        foreach (var group in lines.OrderBy(l => BlockOf(l.Kind)).ThenBy(l => l.Order)
            .GroupBy(l => (Block: BlockOf(l.Kind), l.Kind, Person: l.Person,
                Key: KeyOf(l)), l => l))
        {
            var grouped = group.ToList();
            var sum = new decimal[years.Count];
            foreach (var line in grouped)
            {
                var values = ExpandLine(line, plan);
                for (var i = 0; i < years.Count; i++) sum[i] = Balances.RoundCents(sum[i] + values[i]);
            }
            // Expense rows carry their first line's group, and are flagged when that group is not
            // among the given ones.
            var rowGroup = group.Key.Kind == RetirementLineKind.ExpenseGroup ? grouped[0].Group : "";
            rows.Add(new RetirementRow(group.Key.Block, group.Key.Kind, group.Key.Person, rowGroup,
                grouped[0].Title, grouped, sum, groups != null && group.Key.Kind == RetirementLineKind.ExpenseGroup
                    && !groups.Contains(rowGroup)));
        }
        // Income rows are ordered by kind, then by person, with the household (no person) after
        // persons 0 to 2. The other blocks are ordered by their lines' order only.
        rows = rows.OrderBy(r => r.Block).ThenBy(r => r.Block == RetirementBlock.Income ? (int)r.Kind : 0)
            .ThenBy(r => r.Block == RetirementBlock.Income ? r.Person ?? 3 : 0)
            .ThenBy(r => r.Lines.Min(l => l.Order)).ToList();

        var totals = Enum.GetValues<RetirementBlock>().ToDictionary(b => b, b => SumOf(b));
        var interest = Interest(plan, years, rows);
        // Interest counts as an expense, so the surplus is what is left after it.
        if (interest != null) totals[RetirementBlock.Expenses] = totals[RetirementBlock.Expenses]
            .Select((v, i) => Balances.RoundCents(v + interest.Total[i])).ToList();
        // Capital tax reduces the capital total, while every other capital line adds to it.
        totals[RetirementBlock.Capital] = SumOf(RetirementBlock.Capital, (r, i) => r.Kind == RetirementLineKind.CapitalTax
            ? -r.Years[i] : r.Years[i]);

        var income = totals[RetirementBlock.Income];
        var surplus = years.Select((_, i) => Balances.RoundCents(income[i]
            - totals[RetirementBlock.Expenses][i] - totals[RetirementBlock.Savings][i])).ToList();
        var capital = totals[RetirementBlock.Capital];
        var change = surplus.Select((s, i) => Balances.RoundCents(s + capital[i])).ToList();

        List<decimal>? wealth = null;
        RetirementWealth? wealthGroups = null;
        if (plan.Wealth.Count > 0)
        {
            wealthGroups = Groups(plan, years, rows, surplus);
            wealth = wealthGroups.NetWorth.ToList();
            // Before the plan starts, opening capital less mortgages – the balance all of this began on.
            var before = plan.Wealth.Where(w => w.Key != RetirementWealthGroup.Mortgages)
                .Sum(w => IsDebt(w.Key) ? -w.Value.Opening : w.Value.Opening)
                - MortgagesOf(plan).Sum(m => m.Opening);
            // With wealth groups, the change is the difference in net worth and replaces surplus
            // plus capital. Returns and interest therefore show up in it.
            change = wealth.Select((w, i) => Balances.RoundCents(w - (i == 0 ? before : wealth[i - 1]))).ToList();
        }
        else if (plan.Opening is { } opening)
        {
            wealth = [];
            var at = opening;
            // Without groups, wealth is the opening figure carried forward by each year's change.
            foreach (var line in change) wealth.Add(at = Balances.RoundCents(at + line));
        }

        var couple = rows.Where(r => r.Kind == RetirementLineKind.AhvCouple).SelectMany(r => r.Lines).ToList();
        var single = rows.Where(r => r.Kind == RetirementLineKind.Ahv).SelectMany(r => r.Lines).ToList();
        // Years in which a couple's pension and a single one pay in the same month.
        var coupled = years.Where(year => Enumerable.Range(0, 12).Any(m =>
            couple.Any(l => PaysIn(l, plan, year, m)) && single.Any(l => PaysIn(l, plan, year, m)))).ToList();
        return new RetirementOverview(years, rows, totals, surplus, capital, change, wealth, coupled, wealthGroups,
            interest);

        IReadOnlyList<decimal> SumOf(RetirementBlock b, Func<RetirementRow, int, decimal>? sign = null) =>
            [.. years.Select((_, i) => Balances.RoundCents(rows.Where(r => r.Block == b).Sum(r => sign == null
                ? r.Years[i] : sign(r, i))))];
    }

    // ── wealth by group, and the loans behind the mortgages ─────────────────────────────────────

    /// <summary>
    /// The wealth groups year by year: what each earns, the year's surplus in cash, and what the lines
    /// move between them.
    /// </summary>
    private static RetirementWealth Groups(RetirementPlanInfo plan, IReadOnlyList<int> years,
        IReadOnlyList<RetirementRow> rows, IReadOnlyList<decimal> surplus)
    {
        var all = Enum.GetValues<RetirementWealthGroup>();
        var current = all.ToDictionary(g => g, g => plan.Wealth.TryGetValue(g, out var start) ? start.Opening : 0m);
        var end = all.ToDictionary(g => g, _ => new List<decimal>());
        var returns = new List<decimal>();

        // Computed once here. It drives the mortgage balances for every year.
        var mortgages = MortgageSchedule(plan, years, rows);
        if (mortgages != null)
            current[RetirementWealthGroup.Mortgages] = mortgages.Sum(m => m.Mortgage.Opening);
        var classified = rows.SelectMany(r => r.Lines.Select(l => (r.Kind, Line: l)))
            .Select(x => (x.Kind, x.Line, Amounts: ExpandLine(x.Line, plan))).ToList();
        // The fund is only converted and withdrawn from when it starts with a balance.
        var convertPension = plan.Wealth.TryGetValue(RetirementWealthGroup.PensionFund, out var pensionStart)
            && pensionStart.Opening != 0;

        for (var i = 0; i < years.Count; i++)
        {
            // Each group earns its return on what it holds as the year begins, and the year's surplus
            // lands in cash.
            decimal yearReturn = 0;
            foreach (var group in all.Where(g => !IsDebt(g)))
                if (plan.Wealth.TryGetValue(group, out var start) && start.Return != 0)
                {
                    // The return is earned on what the group holds as the year begins, before the
                    // surplus and this year's moves. 100000 at a return of 3 earns 3000. Debts
                    // earn nothing here, because their cost comes from the interest schedules.
                    var earned = Balances.RoundCents(current[group] * start.Return / 100);
                    current[group] += earned;
                    yearReturn += earned;
                }
            returns.Add(yearReturn);
            // The surplus lands in cash after the returns are credited, so it earns nothing in the
            // year it arises.
            current[RetirementWealthGroup.ShortTerm] += surplus[i];

            foreach (var (kind, line, amount) in classified)
            {
                var figure = amount[i];
                if (figure == 0) continue;
                switch (kind)
                {
                    case RetirementLineKind.Pillar3a:
                        current[RetirementWealthGroup.Pillar3a] += figure;
                        break;
                    case RetirementLineKind.Amortisation:
                        // This reduction only counts when no mortgage schedule exists. Otherwise
                        // the schedule's balances replace the mortgages further down.
                        current[RetirementWealthGroup.Mortgages] -= figure;
                        break;
                    case RetirementLineKind.PensionCapital:
                        // A pension capital is only taken out of the fund when the fund has an
                        // opening balance. Otherwise the capital simply arrives in its target
                        // group.
                        if (convertPension) current[RetirementWealthGroup.PensionFund] -= figure;
                        current[line.Into ?? RetirementWealthGroup.ShortTerm] += figure;
                        break;
                    case RetirementLineKind.Pillar3aCapital:
                        current[WithdrawnFrom(line)] -= figure;
                        current[line.Into ?? RetirementWealthGroup.ShortTerm] += figure;
                        break;
                    case RetirementLineKind.CapitalTax:
                        current[RetirementWealthGroup.ShortTerm] -= figure;
                        break;
                    case RetirementLineKind.Transfer:
                        var (from, into) = TransferOf(line);
                        // Into a debt from a hand is a payment (it takes the money and reduces the debt);
                        // from a hand into a mortgage is an amortisation, which has its own line and is
                        // counted double otherwise.
                        if (from != into
                            && from != RetirementWealthGroup.Mortgages && into != RetirementWealthGroup.Mortgages)
                        {
                            // A debt grows when money is taken out of it and shrinks when money is
                            // paid into it. Assets move the other way, so every transfer leaves
                            // the net total unchanged.
                            current[from] += IsDebt(from) ? figure : -figure;
                            current[into] += IsDebt(into) ? -figure : figure;
                        }
                        break;
                }
            }

            // Converting the fund into a pension takes that capital out of it – all that is left,
            // unless a figure is given. Without an opening balance the fund is a balance like any other.
            if (convertPension)
                foreach (var (kind, line, _) in classified)
                    if (kind == RetirementLineKind.Bvg && line.Converts && years[i] == (line.FromYear ?? years[0]))
                    {
                        // Without a stated figure, the whole remaining fund is converted, but
                        // never less than zero. A negative fund is left as it stands.
                        current[RetirementWealthGroup.PensionFund] -= line.Converted
                            ?? Math.Max(0, current[RetirementWealthGroup.PensionFund]);
                    }

            if (mortgages != null)
                current[RetirementWealthGroup.Mortgages] = mortgages.Sum(m => m.Balance[i]);
            // Every group is rounded to cents at each year's end, and next year's return is earned
            // on the rounded figure.
            foreach (var g in all) end[g].Add(current[g] = Balances.RoundCents(current[g]));
        }

        var lines = all.ToDictionary<RetirementWealthGroup, RetirementWealthGroup, IReadOnlyList<decimal>>(g => g, g => end[g]);
        var assets = years.Select((_, i) => Balances.RoundCents(all.Where(g => !IsDebt(g)).Sum(g => end[g][i]))).ToList();
        var debt = all.Where(IsDebt).ToList();
        var debts = years.Select((_, i) => Balances.RoundCents(debt.Sum(g => end[g][i]))).ToList();
        var net = years.Select((_, i) => Balances.RoundCents(assets[i] - debts[i])).ToList();
        // These are the years cash ends below zero, the years in which the household has to
        // borrow.
        var below = years.Where((_, i) => end[RetirementWealthGroup.ShortTerm][i] < 0).ToList();
        // Balances per mortgage are only given when there is more than one, since a single
        // mortgage equals the group.
        IReadOnlyList<(RetirementMortgage, IReadOnlyList<decimal>)>? each = mortgages is { Count: > 1 }
            ? mortgages.Select(m => ((RetirementMortgage, IReadOnlyList<decimal>))(m.Mortgage, m.Balance)).ToList() : null;
        return new RetirementWealth(lines, returns, assets, debts, net, below, each);
    }

    /// <summary>The mortgages a plan carries – the stated ones, or the one its total was opened with.</summary>
    public static IReadOnlyList<RetirementMortgage> MortgagesOf(RetirementPlanInfo plan) =>
        plan.Mortgages.Count > 0 ? plan.Mortgages
        : plan.Wealth.TryGetValue(RetirementWealthGroup.Mortgages, out var start)
            ? [new RetirementMortgage(Guid.Empty, "", start.Opening, start.Return)] : [];

    /// <summary>
    /// Mortgages, each with its own balances, so a repayment goes against the one it names first and
    /// what is left of it against the others. Null when there are no mortgages to carry.
    /// </summary>
    private static List<(RetirementMortgage Mortgage, List<decimal> Interest, List<decimal> Balance)>? MortgageSchedule(
        RetirementPlanInfo plan, IReadOnlyList<int> years, IReadOnlyList<RetirementRow> rows)
    {
        var mortgages = MortgagesOf(plan);
        if (mortgages.Count == 0) return null;

        var balance = mortgages.Select(m => m.Opening).ToArray();
        var result = mortgages.Select(m => (Mortgage: m, Interest: new List<decimal>(), Balance: new List<decimal>()))
            .ToList();

        // Which mortgage each amortisation line names – the first one when none is said.
        var amortisations = rows.Where(r => r.Kind == RetirementLineKind.Amortisation)
            .SelectMany(r => r.Lines).Select(l => (
                Index: Math.Max(0, mortgages.ToList().FindIndex(m => m.Id == l.Mortgage)),
                Line: l, Amounts: ExpandLine(l, plan))).ToList();

        for (var i = 0; i < years.Count; i++)
        {
            var charged = new decimal[mortgages.Count];
            var repaid = amortisations.Select(r => RepaidIn(r.Line, plan, years[i], r.Amounts[i])).ToList();
            for (var month = 0; month < 12; month++)
            {
                for (var k = 0; k < balance.Length; k++)
                    charged[k] += Math.Max(0, balance[k]) * mortgages[k].Rate / 1200;
                for (var j = 0; j < amortisations.Count; j++)
                {
                    var index = amortisations[j].Index;
                    var remaining = repaid[j][month];
                    if (remaining == 0) continue;
                    // Off its own loan first, the rest off the others in turn; what none of them holds
                    // still comes off its own.
                    for (var n = 0; n < balance.Length && remaining > 0; n++)
                    {
                        var k = (index + n) % balance.Length;
                        var against = Math.Min(remaining, Math.Max(0, balance[k]));
                        balance[k] -= against;
                        remaining -= against;
                    }
                    // What no loan could take is still taken off the named loan, so that balance
                    // can go below zero.
                    balance[index] -= remaining;
                }
            }
            for (var k = 0; k < balance.Length; k++)
            {
                result[k].Interest.Add(Balances.RoundCents(charged[k]));
                // The balance is rounded to cents at each year's end, and the next year continues
                // from the rounded figure.
                result[k].Balance.Add(balance[k] = Balances.RoundCents(balance[k]));
            }
        }
        return result;
    }

    /// <summary>An amortisation laid over its months – once, evenly, or the last month of every year.</summary>
    private static decimal[] RepaidIn(RetirementLine line, RetirementPlanInfo plan, int year, decimal figure)
    {
        var months = new decimal[12];
        if (figure == 0) return months;
        var years = YearsOf(plan);
        var first = (line.FromYear ?? years[0]) * 12 + Month(line.FromMonth, 1) - 1;
        var last = (line.ToYear ?? years[^1]) * 12 + Month(line.ToMonth, 12) - 1;
        var paying = Enumerable.Range(0, 12).Where(m => year * 12 + m >= first && year * 12 + m <= last).ToList();
        // A year with a figure but no month inside the range can only come from an override. The
        // whole sum then lands in December.
        if (paying.Count == 0) { months[11] = figure; return months; }
        if (line.Rhythm == RetirementRhythm.Once) { months[paying[0]] = figure; return months; }
        if (line.Rhythm == RetirementRhythm.Monthly)
            foreach (var m in paying) months[m] = figure / paying.Count;
        else months[paying[^1]] = figure;
        return months;
    }

    /// <summary>What the mortgages and the credits cost a year, each and together. Null when nothing bears interest.</summary>
    private static RetirementInterest? Interest(RetirementPlanInfo plan, IReadOnlyList<int> years,
        IReadOnlyList<RetirementRow> rows)
    {
        var credits = plan.Wealth.TryGetValue(RetirementWealthGroup.Credits, out var start) && start.Return != 0 ? start : null;
        var mortgages = MortgageSchedule(plan, years, rows)?
            .Where(m => m.Mortgage.Rate != 0)
            .Select(m => new RetirementInterestRow(m.Mortgage, m.Mortgage.Rate, m.Interest)).ToList();
        mortgages ??= [];
        if (credits == null && mortgages.Count == 0) return null;

        var mortgageTotal = years.Select((_, i) => Balances.RoundCents(mortgages.Sum(m => m.Years[i]))).ToList();
        RetirementInterestRow? creditsRow = credits == null ? null
            : new RetirementInterestRow(null, credits.Return, CreditInterest(plan, years, rows, credits));
        var total = years.Select((_, i) => Balances.RoundCents(mortgageTotal[i] + (creditsRow?.Years[i] ?? 0))).ToList();
        return new RetirementInterest(mortgages, mortgageTotal, creditsRow, total);
    }

    /// <summary>
    /// What the credits cost a year: interest on what is owed at the start of every month, with the
    /// transfers into the credits paying them down and those out of them borrowing more.
    /// </summary>
    private static IReadOnlyList<decimal> CreditInterest(RetirementPlanInfo plan, IReadOnlyList<int> years,
        IReadOnlyList<RetirementRow> rows, RetirementWealthStart credits)
    {
        var owing = rows.Where(r => r.Kind == RetirementLineKind.Transfer).SelectMany(r => r.Lines)
            .Select(l => (Sign: CreditSign(l), Line: l)).Where(m => m.Sign != 0)
            .Select(m => (m.Sign, m.Line, Amounts: ExpandLine(m.Line, plan))).ToList();

        var balance = credits.Opening;
        var result = new List<decimal>();
        for (var i = 0; i < years.Count; i++)
        {
            decimal charged = 0;
            var repaid = owing.Select(r => RepaidIn(r.Line, plan, years[i], r.Amounts[i])).ToList();
            for (var month = 0; month < 12; month++)
            {
                // Interest is charged on what is owed at the start of the month, before that
                // month's payments and borrowings. A balance in credit earns nothing.
                charged += Math.Max(0, balance) * credits.Return / 1200;
                for (var k = 0; k < owing.Count; k++)
                    balance += owing[k].Sign * repaid[k][month];
            }
            result.Add(Balances.RoundCents(charged));
        }
        return result;
    }

    // ── grouping ────────────────────────────────────────────────────────────────────────────────

    /// <summary>Every group at the given depth that an expense account belongs to, lowest account number first.</summary>
    public static IReadOnlyList<string> ExpenseGroups(IEnumerable<Account> accounts, int depth)
    {
        var groups = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var account in accounts.Where(a => a.Kind == AccountKind.Expense))
        {
            var group = GroupAt(account, depth);
            // The group keeps the lowest account number among its accounts, and that number
            // decides the order of groups.
            groups[group] = groups.TryGetValue(group, out var number) ? Math.Min(number, account.Number) : account.Number;
        }
        return groups.OrderBy(p => p.Value).Select(p => p.Key).ToList();
    }

    /// <summary>The account's name at the given depth, however deep it goes from there.</summary>
    public static string GroupAt(Account account, int depth)
    {
        // Parts are trimmed and empty ones dropped, so "Wohnen / Miete//Strom" at depth 2 gives
        // "Wohnen/Miete". A depth below 1 is treated as 1.
        var parts = account.Group.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return string.Join('/', parts.Take(Math.Max(1, depth)));
    }

    // ── readings of the year's own books ────────────────────────────────────────────────────────

    /// <summary>
    /// The year's budget in retirement groups – only expense accounts, each budget line expanded over
    /// its year and summed into its group.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> FromBudget(AccountBudget budget, IEnumerable<Account> accounts, int depth)
    {
        var by = Balances.LastByNumber(accounts.ToList());
        var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var line in budget.Lines)
            if (by.TryGetValue(line.Account, out var account) && account.Kind == AccountKind.Expense)
            {
                var group = GroupAt(account, depth);
                totals[group] = Balances.RoundCents((totals.TryGetValue(group, out var so) ? so : 0m)
                    + Budget.ExpandBudgetLine(line).Sum());
            }
        return totals;
    }

    /// <summary>
    /// A year's movements on the expense accounts in retirement groups, converted where a conversion is
    /// given – and an amount the conversion cannot take is left out, not counted as zero.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> FromActuals(IEnumerable<Account> accounts,
        IReadOnlyCollection<Posting> postings, int year, int depth,
        Func<decimal, string, decimal?>? convert = null)
    {
        // Invariant culture and "D4" give fixed ISO dates covering the whole calendar year.
        var first = year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "-01-01";
        var last = year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + "-12-31";
        var totals = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var account in accounts.Where(a => a.Kind == AccountKind.Expense))
        {
            var amount = Balances.MovementBetween(postings, account, first, last);
            if (amount == 0) continue;
            var converted = convert == null ? amount : convert(amount, account.Currency);
            // An amount the conversion returns null for is skipped, so it adds nothing, not even
            // an empty group.
            if (converted is not { } value) continue;
            var group = GroupAt(account, depth);
            totals[group] = Balances.RoundCents((totals.TryGetValue(group, out var so) ? so : 0m) + value);
        }
        return totals;
    }

    /// <summary>
    /// A year of the rolling forecast as a plan's reference: its expenses in retirement groups, and the
    /// balances the wealth groups end the year on.
    /// </summary>
    public static RetirementReference Reference(RollingYear year, int depth,
        IReadOnlyDictionary<string, RetirementWealthGroup>? map = null)
    {
        var expenses = new Dictionary<string, decimal>();
        Walk(year.Expense);
        var end = new Dictionary<RetirementWealthGroup, decimal>();
        Hold(year.Assets, AccountKind.Asset);
        Hold(year.Liabilities, AccountKind.Liability);
        // What no account holds at the end of the year counts as cash.
        if (year.Unassigned.Count == 12 && year.Unassigned[11] != 0)
            end[RetirementWealthGroup.ShortTerm] = Balances.RoundCents(
                end.GetValueOrDefault(RetirementWealthGroup.ShortTerm) + year.Unassigned[11]);
        return new RetirementReference(year.Year, year.ClosedThrough, year.Income.ForecastTotal, expenses,
            year.Expense.ForecastTotal, year.Result.ForecastTotal, end,
            Balances.RoundCents(year.Net.Months[11] - year.Net.Opening));

        void Walk(RollingGroup group)
        {
            foreach (var account in group.Accounts.Where(a => a.InTotal))
            {
                var name = GroupAt(account.Account, depth);
                expenses[name] = Balances.RoundCents(expenses.GetValueOrDefault(name) + account.ForecastTotal);
            }
            foreach (var child in group.Children) Walk(child);
        }

        void Hold(RollingBalanceGroup group, AccountKind kind)
        {
            foreach (var account in group.Accounts.Where(a => a.InTotal))
            {
                var name = GroupAt(account.Account, depth);
                var wealthGroup = map != null && map.TryGetValue(name, out var mapped) ? mapped : GuessWealthGroup(kind, name);
                // An account without twelve months closes on its opening balance.
                var closing = account.Months.Count == 12 ? account.Months[11] : account.Opening;
                end[wealthGroup] = Balances.RoundCents(end.GetValueOrDefault(wealthGroup) + closing);
            }
            foreach (var child in group.Children) Hold(child, kind);
        }
    }

    /// <summary>The balance sheet at a date in retirement groups – assets and liabilities, empty ones left out.</summary>
    public static IReadOnlyList<RetirementBalanceGroup> BalanceGroups(IEnumerable<Account> accounts,
        IEnumerable<Posting> postings, string on, int depth,
        Func<decimal, string, decimal?> convert)
    {
        // The postings are materialised once, so BalanceAt does not enumerate the source again for
        // every account.
        var all = postings as IReadOnlyCollection<Posting> ?? postings.ToList();
        return accounts.Where(a => a.Kind is AccountKind.Asset or AccountKind.Liability).OrderBy(a => a.Kind)
            .ThenBy(a => a.Number)
            .GroupBy(a => (a.Kind, Group: GroupAt(a, depth)))
            .Select(g =>
            {
                var held = g.Select(a => new RetirementBalanceAccount(
                    a.Title, Balances.RoundCents(convert(Balances.BalanceAt(all, a, on), a.Currency) ?? 0)))
                    .Where(a => a.Amount != 0).ToList();
                return new RetirementBalanceGroup(g.Key.Group, g.Key.Kind,
                    Balances.RoundCents(held.Sum(a => a.Amount)), held);
            })
            .Where(g => g.Amount != 0).ToList();
    }

    // ── wealth, by group ────────────────────────────────────────────────────────────────────────

    /// <summary>The wealth group an account group most likely belongs to, guessed from its name.</summary>
    public static RetirementWealthGroup GuessWealthGroup(AccountKind kind, string group)
    {
        var name = group.ToLowerInvariant();
        if (kind == AccountKind.Liability)
            return name.Contains("hypothek") || name.Contains("mortgage") ? RetirementWealthGroup.Mortgages
                : RetirementWealthGroup.Credits;
        // The checks run in order and the first match wins. A name containing both "3a" and "bvg"
        // is taken as the 3a fund.
        if (name.Contains("3a") || name.Contains("säule 3") || name.Contains("saeule 3") || name.Contains("pillar 3")) return RetirementWealthGroup.Pillar3a;
        if (name.Contains("pensionskasse") || name.Contains("alterskapital") || name.Contains("freizügigkeit")
            || name.Contains("freizuegigkeit") || name.Contains("säule 2") || name.Contains("saeule 2")
            || name.Contains("2. säule") || name.Contains("bvg") || name.Contains("pension fund")
            || name.Contains("vested benefit") || name.Contains("pillar 2")) return RetirementWealthGroup.PensionFund;
        if (name.Contains("liegenschaft") || name.Contains("haus") || name.Contains("immobil") || name.Contains("eigenheim") || name.Contains("house") || name.Contains("property") || name.Contains("real estate")) return RetirementWealthGroup.House;
        if (name.Contains("wertschrift") || name.Contains("depot") || name.Contains("anlage") || name.Contains("fonds")
            || name.Contains("aktie") || name.Contains("securit") || name.Contains("invest") || name.Contains("langfrist")) return RetirementWealthGroup.LongTerm;
        return RetirementWealthGroup.ShortTerm;
    }

    /// <summary>
    /// A mortgage interest group – named after mortgages, but not the amortisation.
    /// Kept next to <see cref="GuessWealthGroup"/> because the two must agree on their names.
    /// </summary>
    public static bool IsMortgageInterestGroup(string group)
    {
        var name = group.ToLowerInvariant();
        // Any name containing "amortis" is excluded, even one that also names a mortgage.
        return (name.Contains("hypothek") || name.Contains("mortgage")) && !name.Contains("amortis");
    }

    /// <summary>Credits and mortgages count against the total; they are not a group to withdraw from.</summary>
    public static bool IsDebt(RetirementWealthGroup group) =>
        group is RetirementWealthGroup.Mortgages or RetirementWealthGroup.Credits;

    // ── internals ───────────────────────────────────────────────────────────────────────────────

    /// <summary>What keeps lines of the same kind apart in rows.</summary>
    private static string KeyOf(RetirementLine line) => line.Kind switch
    {
        RetirementLineKind.ExpenseGroup => line.Group,
        // Kept apart by their title; the person is part of the row's key as well.
        RetirementLineKind.OtherIncome or RetirementLineKind.OtherExpense => line.Title.Trim(),
        RetirementLineKind.Transfer => $"{TransferOf(line).From}>{TransferOf(line).Into}",
        _ => "",
    };

    /// <summary>
    /// A month outside 1 to 12 is clamped, so 0 reads as January and 13 as December.
    /// </summary>
    private static int Month(int? month, int fallback) => Math.Clamp(month ?? fallback, 1, 12);

    /// <summary>Compound growth <c>years</c> years out.</summary>
    private static decimal Factor(decimal percent, int years)
    {
        decimal result = 1;
        // For zero or negative years the loop never runs, so a year before a line's start grows by
        // 1.
        for (var i = 0; i < years; i++) result *= 1 + percent / 100;
        return result;
    }
}
