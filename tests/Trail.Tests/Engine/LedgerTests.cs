/*
 * Works on one fixed chart of five accounts and three postings. It checks balances (Balances),
 * reports with optional currency conversion (Reports), and budget lines spread over months and
 * measured against postings (Budget). It also covers parsing of journal text and amounts
 * (JournalText), the budget workbook round trip (BudgetWorkbook), and the chart file reader,
 * change planner and templates (ChartFile, ChartTemplates). The static accounts and postings are
 * shared by all tests and never changed.
 */
using Trail.Engine.Ledger;
using Xunit;

namespace Trail.Tests.Engine;

public class LedgerTests
{
    /// <summary>
    /// Bank is the only account with an opening balance (100), and Euro the only one with its own
    /// currency.
    /// </summary>
    static readonly Account Bank = new() { Number = 1020, Title = "Bank", Kind = AccountKind.Asset, Opening = 100m, Group = "Money" };
    static readonly Account Euro = new() { Number = 1030, Title = "Euro", Kind = AccountKind.Asset, Currency = "EUR" };
    static readonly Account Salary = new() { Number = 3000, Title = "Salary", Kind = AccountKind.Income, Group = "Work" };
    static readonly Account Food = new() { Number = 6000, Title = "Food", Kind = AccountKind.Expense, Group = "Living" };
    static readonly Account Rent = new() { Number = 6100, Title = "Rent", Kind = AccountKind.Expense, Group = "Living" };
    static readonly Account[] Chart = [Bank, Euro, Salary, Food, Rent];

    static Posting P(string date, int debit, int credit, decimal amount) =>
        new() { Date = date, Debit = debit, Credit = credit, Amount = amount };

    static readonly Posting[] Postings =
    [
        P("2024-01-05", 1020, 3000, 500m),
        P("2024-01-10", 6000, 1020, 30.25m),
        P("2024-02-01", 6100, 1020, 200m),
    ];

    [Fact]
    public void BalanceCountsOpeningAndSignsByKindUpToTheDay()
    {
        // By 31 January: 100 opening + 500 salary − 30.25 food = 569.75. The February rent of 200
        // takes it to 369.75. Salary, although credited, shows +500 because income counts credits
        // as positive.
        Assert.Equal(569.75m, Balances.BalanceAt(Postings, Bank, "2024-01-31"));
        Assert.Equal(369.75m, Balances.BalanceAt(Postings, Bank));
        Assert.Equal(500m, Balances.BalanceAt(Postings, Salary));
        Assert.Equal(30.25m, Balances.MovementBetween(Postings, Food, "2024-01-01", "2024-01-31"));
    }

    [Fact]
    public void ForeignAccountTakesTheCounterAmount()
    {
        // Euro is debited and takes the counter amount, 100 EUR. Bank has only this posting here,
        // so it goes from its opening 100, less 95 CHF, to 5.
        var exchange = new Posting { Date = "2024-03-01", Debit = 1030, Credit = 1020, Amount = 95m, Currency = "CHF", CounterAmount = 100m, CounterCurrency = "EUR" };
        Assert.Equal(100m, Balances.BalanceAt([exchange], Euro));
        Assert.Equal(5m, Balances.BalanceAt([exchange], Bank));
    }

    [Fact]
    public void IncomeStatementResultIsIncomeLessExpense()
    {
        // Income 500; expenses 30.25 + 200 = 230.25; result 500 − 230.25 = 269.75. The flattened
        // expense tree lists accounts in number order.
        var report = Reports.IncomeStatement(Chart, Postings, "2024-01-01", "2024-12-31");
        Assert.Equal(500m, report.IncomeTotal);
        Assert.Equal(230.25m, report.ExpenseTotal);
        Assert.Equal(269.75m, report.Result);
        Assert.Equal([6000, 6100], Reports.FlattenReport(report.Expense).Select(a => a.Account.Number));
    }

    [Fact]
    public void ReportLeavesUnconvertibleAmountsOutOfTheTotalAndCountsThem()
    {
        // Convert returns null for EUR, so Euro's 100 stays out of the total and is counted as
        // Missing.
        var options = new ReportOptions { Convert = (amount, currency) => currency == "EUR" ? null : amount };
        var exchange = new Posting { Date = "2024-03-01", Debit = 1030, Credit = 1020, Amount = 95m, Currency = "CHF", CounterAmount = 100m, CounterCurrency = "EUR" };
        var sheet = Reports.BalanceSheet(Chart, [.. Postings, exchange], null, options);
        // Only Bank enters the total: 369.75 − 95 for the exchange = 274.75.
        Assert.Equal(274.75m, sheet.AssetTotal);
        Assert.Equal(1, sheet.Assets.Missing);
    }

    [Fact]
    public void QuarterlyBudgetLineStepsFromItsAnchorBothWays()
    {
        // Anchored at May, the quarter steps go both ways, landing on February, May, August and
        // November (indexes 1, 4, 7 and 10).
        var line = new AccountBudgetLine { Account = 6100, Amount = 300m, Rhythm = BudgetRhythm.Quarterly, StartMonth = 5 };
        Assert.Equal([0, 300, 0, 0, 300, 0, 0, 300, 0, 0, 300, 0], Budget.ExpandBudgetLine(line));
    }

    [Fact]
    public void WeeklyBudgetLineSpreadsFiftyTwoWeeksAndRangeMasksMonths()
    {
        // 100 × 52 weeks / 12 = 433.33 a month. The range November to February wraps over the year
        // end, leaving January, February, November and December.
        var line = new AccountBudgetLine { Account = 6000, Amount = 100m, Rhythm = BudgetRhythm.Weekly, FromMonth = 11, ToMonth = 2 };
        Assert.Equal([433.33m, 433.33m, 0, 0, 0, 0, 0, 0, 0, 0, 433.33m, 433.33m], Budget.ExpandBudgetLine(line));
        // The annual 1200 falls in its start month, March (index 2). The override sets month 7
        // (index 6) to 50. Total: 4 × 433.33 + 1200 + 50 = 2983.32.
        var year = Budget.BudgetYear([line, new AccountBudgetLine { Account = 6100, Amount = 1200m, Rhythm = BudgetRhythm.Annual, StartMonth = 3, Overrides = new Dictionary<int, decimal> { [7] = 50m } }]);
        Assert.Equal(1200m, year.MonthTotals[2]);
        Assert.Equal(50m, year.MonthTotals[6]);
        Assert.Equal(2983.32m, year.Total);
    }

    [Fact]
    public void BudgetMonthMeasuresPlanAgainstMovement()
    {
        // The Bank line is left out of the rows, so only the expense and income lines are
        // measured, in line order.
        AccountBudgetLine[] lines =
        [
            new() { Account = 6000, Amount = 100m },
            new() { Account = 3000, Amount = 450m },
            new() { Account = 1020, Amount = 999m },
        ];
        var month = Budget.MeasureBudgetMonth(lines, Chart, Postings, 2024, 1);
        Assert.Equal([6000, 3000], month.Rows.Select(r => r.Number));
        // Food: planned 100, spent 30.25, so 69.75 left. Salary: planned 450, received 500, so
        // Left is 50.
        Assert.Equal(69.75m, month.Rows[0].Left);
        Assert.Equal(50m, month.Rows[1].Left);
        // The totals are income less expense. Planned 450 − 100 = 350; actual 500 − 30.25 =
        // 469.75; variance 469.75 − 350 = 119.75.
        Assert.Equal(350m, month.PlannedTotal);
        Assert.Equal(469.75m, month.ActualTotal);
        Assert.Equal(119.75m, month.Variance);
    }

    [Fact]
    public void JournalSplitMustSumToItsEntry()
    {
        // The split lines add up to 30 + 15 = 45 against the entry's 50, so the entry is a problem
        // with difference 5 and no posting. 30 February is not a date. Only the last entry, with
        // apostrophe thousands and a counter amount, becomes a posting.
        var parsed = JournalText.ParseJournal(
            "2024-01-10 | 6000 | 1020 | 50.00 | Shop\n" +
            "  6000 | 30.00 | Bread\n" +
            "  6100 | 15.00 | Soap\n" +
            "2024-02-30 | 6000 | 1020 | 5 | Bad day\n" +
            "2024-03-01 | 6000 | 1020 | CHF 1'234.50 = EUR 1'300 | Big\n");
        Assert.Equal(JournalProblemReason.SplitDoesNotSum, parsed.Problems[0].Reason);
        Assert.Equal(5m, parsed.Problems[0].Difference);
        Assert.Equal(JournalProblemReason.NoDate, parsed.Problems[1].Reason);
        var big = Assert.Single(parsed.Postings);
        Assert.Equal((1234.50m, "CHF", 1300m, "EUR"), (big.Amount, big.Currency, big.CounterAmount, big.CounterCurrency));
    }

    [Fact]
    public void JournalAmountCommaGroupsThousandsBeforeThreeDigitsAndIsTheDecimalMarkOtherwise()
    {
        // A comma followed by exactly three digits groups thousands, as in "1,234" and
        // "1,234,567"; "12,50" makes the comma the decimal mark.
        Assert.Equal((1234m, 12.50m, 1234567m), (JournalText.ParseAmount("1,234")!.Amount,
            JournalText.ParseAmount("12,50")!.Amount, JournalText.ParseAmount("1,234,567")!.Amount));
    }

    [Fact]
    public void BudgetWorkbookRoundTripsAndTakesOnlyTheColumnsASheetCarries()
    {
        var line = new AccountBudgetLine { Account = 6100, Amount = 300m, Rhythm = BudgetRhythm.Quarterly, StartMonth = 2, Note = "Rent", Overrides = new Dictionary<int, decimal> { [8] = 50m } };
        var budget = new AccountBudget { Title = "Plan", Period = "2024", Currency = "CHF", Via = 1020, Lines = [line] };
        // The second copy has Period "draft", and only one year comes back: the budget for 2024.
        var bytes = BudgetWorkbook.Write(BudgetWorkbook.From([budget, budget with { Period = "draft" }]), german: true, n => n == 6100 ? "Rent" : null);
        var book = BudgetWorkbook.Read(Trail.Engine.Text.Xlsx.Read(new MemoryStream(bytes)))!;
        var year = Assert.Single(book.Years);
        Assert.Equal((2024, "CHF", 1020, true), (year.Year, year.Currency, year.Via, year.HasVia));
        var read = Assert.Single(year.Lines).Line;
        Assert.Equal((6100, 300m, BudgetRhythm.Quarterly, 2, "Rent", 50m), (read.Account, read.Amount, read.Rhythm, read.StartMonth, read.Note, read.Overrides[8]));
        Assert.True(BudgetWorkbook.AllFields.IsSubsetOf(year.Fields));

        // Rows are counted with the header as row 1. Row 3 has the amount "viel" and row 4 the
        // account "x", so both are skipped. Only the columns present, amount and a March override,
        // count as fields.
        var partial = BudgetWorkbook.Read([("2025", [["Konto", "Betrag", "Mär"], [6000, "12.5", 40], [6000, "viel", null], ["x", 1, null]])])!;
        var only = Assert.Single(partial.Years);
        Assert.Equal(["amount", "overrides"], only.Fields.Order());
        Assert.Equal([3], only.Months);
        Assert.Equal(12.5m, Assert.Single(only.Lines).Line.Amount);
        Assert.Equal([3, 4], partial.Skipped.Select(s => s.Row));
        // A sheet whose name and columns fit no budget year gives null rather than an empty book.
        Assert.Null(BudgetWorkbook.Read([("Notes", [["a"]])]));
    }

    [Fact]
    public void ChartFileReadsGermanRowsAndPlansOnlyWhatDiffers()
    {
        var content = ChartFile.Read(
            "Nummer;Bezeichnung;Art;Gruppe;Währung;Eröffnung;Eröffnungsdatum\r\n" +
            "1020;Bank;Aktiv;Money;chf;1'500.00;01.01.2024\r\n" +
            "3000;Lohn;;Work;;100;\r\n" +
            "6000;Food;Ertrag;;;;\r\n" +
            "7000;Neu;;;;;\r\n" +
            "abc;Bad;Aktiv;;;;\r\n" +
            "1020;Again;Aktiv;;;;\r\n" +
            "1030;Euro;Aktiv;;EURO;;\r\n");
        Assert.Equal([(5, "noKind"), (6, "badNumber"), (7, "duplicate"), (8, "badCurrency")], content.Problems.Select(p => (p.Line, p.Code)));
        var changes = ChartFile.Plan(content.Lines, Chart);
        // 1020 changes currency, opening and opening date. 3000 changes only its title; its
        // opening is ignored, as the note shows. 6000 is marked Ertrag against its expense kind
        // and becomes a KindConflict instead of a change.
        Assert.Equal([ChartChangeKind.Changed, ChartChangeKind.Changed, ChartChangeKind.KindConflict], changes.Select(c => c.Kind));
        Assert.Equal(["currency", "opening", "openingDate"], changes[0].Fields.Keys.Order());
        Assert.Equal("2024-01-01", changes[0].Fields["openingDate"]);
        Assert.Equal(["title"], changes[1].Fields.Keys);
        Assert.Equal("openingIgnored", changes[1].Note);

        // What Write produces reads back with no problems and plans no change. The German
        // household template is all new on an empty chart, and the English template starts with a
        // CHF account.
        var written = ChartFile.Read(ChartFile.Write(Chart, ChartLanguage.En));
        Assert.Empty(written.Problems);
        Assert.All(ChartFile.Plan(written.Lines, Chart), c => Assert.Equal(ChartChangeKind.Same, c.Kind));
        Assert.All(ChartFile.Plan(ChartFile.Read(ChartTemplates.Household(ChartLanguage.De)).Lines, []), c => Assert.Equal(ChartChangeKind.New, c.Kind));
        Assert.Equal("CHF", ChartFile.Read(ChartTemplates.Household(ChartLanguage.En)).Lines[0].Currency);
    }
}
