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
        // Every figure is multiplied by sign before formatting and flagging, so a negative flag
        // means negative as shown on the sheet rather than as stored.
        var months = g.Forecast.Select(v => Signed(v, sign)).ToList();
        // Totals sit after the months so the flag list below lines up with the cells in display
        // order: months first, then forecast, plan and variance.
        decimal[] totals = [Signed(g.ForecastTotal, sign), Signed(g.PlanTotal, sign), Signed(g.Variance, sign)];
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
        var opening = Signed(g.Opening, sign);
        var months = g.Months.Select(v => Signed(v, sign)).ToList();
        return new BudgetBalanceRow(kind, label, depth,
            Array.Empty<string>(),
            Amount(opening, false),
            [.. months.Select(v => Amount(v, false))],
            [.. months.Prepend(opening).Select(v => v < 0)]);
    }

    /// <summary>Save the active sheet as a PDF.</summary>
    [RelayCommand]
    private async Task SavePdf()
    {
        var picker = TrailApp.Services.AppServices.Picker;
        if (picker == null) return;
        // The previous message is cleared before each attempt so an old result does not stay on
        // screen.
        SheetMessage = "";
        try
        {
            // One set of frame details is shared by every tab; the budget and statement tabs copy
            // it with their own title.
            var info = TrailApp.Services.SheetFrames.Info("", false);
            (string Title, byte[] Bytes)? file;
            switch (Tab)
            {
                case LedgerTab.Budget:
                {
                    var budget = BudgetSheetOf();
                    // A null sheet leaves file empty, and the user is told there is nothing to
                    // save.
                    file = budget == null
                        ? null
                        : (budget.Title, await Task.Run(() => LedgerSheetPdf.Budget(budget, info with { Title = budget.Title })));
                    break;
                }
                case LedgerTab.Accounts:
                    file = Report(ChartSheet(), info, null);
                    break;
                case LedgerTab.Balance:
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
            if (file is not { } saved)
            {
                SheetMessage = Loc.T("ledgerSheet.nothing");
                return;
            }
            var path = await picker.SaveFileAsync(Loc.T("ledgerSheet.saveTitle"), FileName(saved.Title) + ".pdf", saved.Bytes, SaveKind.Pdf);
            // A null path means the user cancelled the dialog, so no message is shown.
            if (path != null) SheetMessage = Loc.T("print.saved", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SheetMessage = Loc.T("print.failed", ex.Message); }
    }
}
