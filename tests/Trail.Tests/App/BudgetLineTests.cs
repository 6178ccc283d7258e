/*
 * Drives the budget editor and the retirement prefill view models against the shared app home
 * database, then reads what they stored back through fresh connections. The first test saves a
 * budget line, reopens the stored budget, edits it, and checks both the stored fields and the
 * expanded yearly total. The second seeds a retirement plan, opens the prefill over given group
 * totals, and checks both whether the row is ticked and the figure it applies. Each database read
 * opens its own connection and disposes it before the next.
 */
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>A budget line's months, route, note and monthly figure, as the budget sheet saves and reopens them, and a year's totals taken into a retirement plan.</summary>
[Collection(AppHome.Name)]
public sealed class BudgetLineTests
{
    [Fact]
    public async Task ALineLimitedToSomeMonthsReadsBackAndKeepsAnEdit()
    {
        // The ledger gives the line an expense account to budget and an asset account to name as
        // its Via route.
        var ledger = new LedgerData(
            [new Account { Number = 1020, Title = "Bank", Kind = AccountKind.Asset }, new Account { Number = 4000, Title = "Food", Kind = AccountKind.Expense }], []);
        var editor = new BudgetEditorViewModel(() => Task.CompletedTask);
        // Opening with a null stored budget starts an empty sheet for 2031; the Stored helper
        // later finds the saved budget by this period.
        editor.Open(ledger, 2031, null, null, "CHF");
        editor.AddLineCommand.Execute(null);
        var line = editor.Lines[0];
        line.Account = line.Accounts.First(a => a.Account.Number == 4000);
        line.AmountText = "400";
        line.FromMonth = line.Months.First(m => m.Month == 3);
        line.ToMonth = line.Months.First(m => m.Month == 10);
        line.Via = line.Holding.First(a => a.Account.Number == 1020);
        line.Note = "market";
        // Override index 5 is the sixth month, June, and reads back below as Overrides[6]; it lies
        // inside the March to October range, so it counts in the total.
        line.Overrides[5].Text = "600";
        await editor.SaveCommand.ExecuteAsync(null);

        // Reopened, the kept line takes a new note and end month alone.
        editor.Open(ledger, 2031, await Stored(), null, "CHF");
        // Single checks that reopening and saving kept one line rather than adding a second.
        line = editor.Lines.Single();
        line.Note = "farm shop";
        line.ToMonth = line.Months.First(m => m.Month == 9);
        await editor.SaveCommand.ExecuteAsync(null);

        var back = (await Stored()).Budget.Lines.Single();
        Assert.Equal((3, 9, 1020, "farm shop", 600m), (back.FromMonth, back.ToMonth, back.Via, back.Note, back.Overrides[6]));
        // March to September is seven months: six at 400 make 2,400, and June's 600 override
        // brings the total to 3,000.
        Assert.Equal(3000m, Budget.ExpandBudgetLine(back).Sum());
    }

    [Fact]
    public async Task AYearsTotalIsComparedWithAndWrittenAsTheLinesYearlyFigure()
    {
        // The uid is kept outside the block so the finally clause can delete the plan even when an
        // assertion fails.
        Guid uid;
        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            uid = await writer.AddAsync("retirementPlan", RetirementStore.PlanValues(new RetirementPlanInfo { Title = "Prefill", FirstYear = 2031 }));
            await writer.AddAsync("retirementLine", RetirementStore.LineValues(uid,
                new RetirementLine { Kind = RetirementLineKind.ExpenseGroup, Group = "Food", Amount = 400, Rhythm = RetirementRhythm.Monthly }));
        }
        async Task<StoredRetirementPlan> Plan()
        {
            await using var db = AppServices.OpenDb();
            return (await RetirementStore.RetirementPlansAsync(db)).Single(p => p.Uid == uid);
        }
        var prefill = new RetirementPrefillViewModel(() => Task.CompletedTask);
        try
        {
            // 400 a month is the year's 4,800, so the row is left unticked.
            prefill.Open(await Plan(), "Budget", new Dictionary<string, decimal> { ["Food"] = 4800m }, ["Food"]);
            Assert.False(prefill.Rows.Single().Take);

            // A year's 6,000 taken into the line costs 6,000 a year.
            prefill.Open(await Plan(), "Budget", new Dictionary<string, decimal> { ["Food"] = 6000m }, ["Food"]);
            await prefill.ApplyCommand.ExecuteAsync(null);
            var plan = await Plan();
            // The first expanded value is 6,000, where 400 monthly would have given 4,800, so the
            // line now holds the year's figure.
            Assert.Equal(6000m, RetirementPlans.ExpandLine(plan.Lines.Single(), plan.Plan)[0]);
        }
        finally
        {
            // The print test prints the page's only plan, so this one goes again.
            await using var db = AppServices.OpenDb();
            await AppServices.WriterFor(db).DeleteAsync("retirementPlan", uid);
        }
    }

    private static async Task<StoredBudget> Stored()
    {
        await using var db = AppServices.OpenDb();
        // Single expects exactly one 2031 budget in the shared app home, so the second save in the
        // first test must update the budget rather than add another.
        return (await db.BudgetsAsync()).Single(b => b.Budget.Period == "2031");
    }
}
