/*
 * Builds the printable budget worksheet for the anchor year and saves whichever ledger tab is
 * active as a PDF. BudgetSheetOf asks RollingYears for the year's rolling figures, passing last
 * year's budget when one is stored. It then walks the income and expense group trees and the asset
 * and liability trees, turning each group into a row through FlowGroupRow or BalanceGroupRow.
 * Those helpers format every amount and keep a matching list of negative flags. SavePdf picks a
 * sheet by the current tab, renders budget and statement PDFs on a worker thread, hands the bytes
 * to the picker and reports the outcome in SheetMessage.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Engine.Ledger;
using Trail.Print.Sheets;

namespace TrailApp.ViewModels;

/// <summary>
/// The budget worksheet's group rows, and saving the active ledger sheet as a PDF.
/// </summary>
public partial class LedgerViewModel
{
    /// <summary>One group's row on the budget's flow section: its months, its forecast, plan and variance totals.</summary>
    internal static BudgetFlowRow FlowGroupRow(RollingGroup g, int sign, int depth, BudgetRowKind kind, string label)
    {
        // Months are multiplied by the section sign before formatting, so the negative flags
        // follow the figure as shown, not as stored.
        var months = g.Forecast.Select(v => Signed(v, sign)).ToList();
        // The order is forecast, plan, variance; the flag list below is the months followed by
        // these three, so twelve months give fifteen flags and flag twelve belongs to the forecast
        // total.
        decimal[] totals = [Signed(g.ForecastTotal, sign), Signed(g.PlanTotal, sign), Signed(g.Variance, sign)];
        // The no-rate note is added only when the group's Missing count is above zero.
        return new BudgetFlowRow(kind, label, depth,
            g.Missing <= 0 ? Array.Empty<string>() : [Loc.T("ledgerSheet.budget.noRate")],
            [.. months.Select(v => Amount(v, false))],
            Amount(totals[0], false),
            Amount(totals[1], false),
            Amount(totals[2], false),
            [.. months.Concat(totals).Select(v => v < 0)]);
    }

    /// <summary>One group's row on the budget's balance section: its opening balance and its months.</summary>
    internal static BudgetBalanceRow BalanceGroupRow(RollingBalanceGroup g, int sign, int depth, BudgetRowKind kind, string label)
    {
        // The opening balance is signed the same way as the months, so its flag below matches the
        // printed figure.
        var opening = Signed(g.Opening, sign);
        // The flags put the opening first and then the months, so twelve months give thirteen
        // flags.
        var months = g.Months.Select(v => Signed(v, sign)).ToList();
        return new BudgetBalanceRow(kind, label, depth,
            Array.Empty<string>(),
            Amount(opening, false),
            [.. months.Select(v => Amount(v, false))],
            [.. months.Prepend(opening).Select(v => v < 0)]);
    }

    /// <summary>A figure turned by the sign its section is shown with.</summary>
    private static decimal Signed(decimal value, int sign) => value * sign;

    /// <summary>A figure as the sheet prints it; with <paramref name="blankZero"/> a zero prints empty.</summary>
    private static string Amount(decimal value, bool blankZero) => blankZero && value == 0 ? "" : Formats.Money(value);

    /// <summary>
    /// The anchor year's budget as the sheet prints it: each group's months, forecast, plan and
    /// variance, the result, and the balances' groups; none while the year has no budget.
    /// </summary>
    private BudgetSheet? BudgetSheetOf()
    {
        // A year without a stored budget yields null, which SavePdf reports as nothing to save.
        if (CurrentBudget() is not { } stored) return null;
        var budget = stored.Budget;
        // Last year's budget is matched by its budget year; FirstOrDefault takes the first match
        // if several share that year, and none leaves Previous null.
        var lastYear = _budgets.FirstOrDefault(b => Budget.BudgetYearOf(b.Budget) == Anchor.Year - 1)?.Budget;
        var year = RollingYears.RollingYear(budget.Lines, _ledger.Accounts, _ledger.Postings, Anchor.Year, budget.ClosedThrough,
            new RollingYearOptions
            {
                Convert = Convert,
                Via = budget.Via,
                Previous = lastYear is null ? null : new PreviousBudgetYear(lastYear.Lines, lastYear.ClosedThrough, lastYear.Via),
            });

        var flows = new List<BudgetFlowRow>();
        // Recursive and depth-first: a parent row is added before its children, each child one
        // level deeper and always of Group kind.
        void Flow(RollingGroup group, string label, int depth, BudgetRowKind kind)
        {
            // Sign 1 keeps the figures as stored.
            flows.Add(FlowGroupRow(group, 1, depth, kind, label));
            foreach (var child in group.Children) Flow(child, child.Name, depth + 1, BudgetRowKind.Group);
        }
        Flow(year.Income, Loc.T("section.Income"), 0, BudgetRowKind.Section);
        Flow(year.Expense, Loc.T("section.Expense"), 0, BudgetRowKind.Section);
        var result = year.Result;
        // The result row is built here rather than through FlowGroupRow, so it carries no sign
        // change and no no-rate note, but uses the same month-then-totals flag order.
        decimal[] resultTotals = [result.ForecastTotal, result.PlanTotal, result.Variance];
        flows.Add(new BudgetFlowRow(BudgetRowKind.Result, Loc.T("ledger.result"), 0, [],
            [.. result.Forecast.Select(v => Amount(v, false))],
            Amount(resultTotals[0], false), Amount(resultTotals[1], false), Amount(resultTotals[2], false),
            [.. result.Forecast.Concat(resultTotals).Select(v => v < 0)]));

        var balances = new List<BudgetBalanceRow>();
        void Balance(RollingBalanceGroup group, string label, int depth, BudgetRowKind kind)
        {
            balances.Add(BalanceGroupRow(group, 1, depth, kind, label));
            foreach (var child in group.Children) Balance(child, child.Name, depth + 1, BudgetRowKind.Group);
        }
        Balance(year.Assets, Loc.T("section.Asset"), 0, BudgetRowKind.Section);
        Balance(year.Liabilities, Loc.T("section.Liability"), 0, BudgetRowKind.Section);

        var title = Loc.T("ledger.budgetHeading", Anchor.Year);
        return new BudgetSheet(title,
            [Loc.T("ledgerSheet.currency", _home)],
            [.. Enumerable.Range(1, 12).Select(m => Formats.MonthShort(new DateOnly(Anchor.Year, m, 1)))],
            year.ClosedThrough,
            year.OpeningProjected,
            new BudgetSheetLabels(Loc.T("ledgerSheet.budget.flows"), Loc.T("ledgerSheet.budget.balances"),
                Loc.T("ledgerSheet.budget.opening"), Loc.T("ledgerSheet.budget.total"), Loc.T("ledgerSheet.budget.plan"),
                Loc.T("ledgerSheet.budget.variance"), Loc.T("ledgerSheet.budget.actual"), Loc.T("ledgerSheet.budget.planned")),
            flows,
            balances,
            year.StrayLines.Count > 0 ? [Loc.T("ledger.strayLines", string.Join(", ", year.StrayLines))] : [],
            [],
            Footer(_rateTable.Count > 0));
    }

    /// <summary>Save the active sheet as a PDF.</summary>
    [RelayCommand]
    private async Task SavePdf()
    {
        // Without a picker the command returns before SheetMessage is cleared, so any earlier
        // message stays.
        var picker = TrailApp.Services.AppServices.Picker;
        if (picker == null) return;
        // Cleared first so a message from an earlier save does not survive this attempt.
        SheetMessage = "";
        try
        {
            // The same info is passed to every branch; budget and statement get a copy carrying
            // their own title.
            var info = TrailApp.Services.SheetFrames.Info("", false);
            (string Title, byte[] Bytes)? file;
            switch (Tab)
            {
                case LedgerTab.Budget:
                {
                    var budget = BudgetSheetOf();
                    // PDF rendering runs through Task.Run, so the UI thread is not held while the
                    // document is drawn.
                    file = budget == null
                        ? null
                        : (budget.Title, await Task.Run(() => LedgerSheetPdf.Budget(budget, info with { Title = budget.Title })));
                    break;
                }
                case LedgerTab.Accounts:
                    file = Report(ChartSheet(), info, null);
                    break;
                case LedgerTab.Balance:
                    // Only the balance sheet passes a file label, built from the To date; the
                    // other Report calls pass null.
                    file = Report(BalanceSheetOf(), info, Loc.T("ledgerSheet.balance.file", Formats.Date(To)));
                    break;
                case LedgerTab.Income:
                    file = Report(IncomeSheet(), info, null);
                    break;
                case LedgerTab.Statement:
                {
                    var statement = StatementSheetOf();
                    file = statement == null
                        ? null
                        : (statement.Title, await Task.Run(() => LedgerSheetPdf.Statement(statement, info with { Title = statement.Title })));
                    break;
                }
                default:
                    file = null;
                    break;
            }
            // A null from any branch, including the default tab, ends here with the
            // nothing-to-save message.
            if (file is not { } saved)
            {
                SheetMessage = Loc.T("ledgerSheet.nothing");
                return;
            }
            // The suggested file name is the sheet title passed through FileName, with ".pdf"
            // appended.
            var path = await picker.SaveFileAsync(Loc.T("ledgerSheet.saveTitle"), FileName(saved.Title) + ".pdf", saved.Bytes, SaveKind.Pdf);
            // When the picker returns null, SheetMessage stays empty.
            if (path != null) SheetMessage = Loc.T("print.saved", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SheetMessage = Loc.T("print.failed", ex.Message); }
    }
}
