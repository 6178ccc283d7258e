/*
 * Tests the ledger's posting sheet when it opens a new entry. One test builds the view model alone
 * and checks its journal text and its unsaved state right after opening. The other drives the real
 * main window on the shared UI session, ticks the counter-amount box and fills a posting between
 * two accounts in different currencies. It then checks the preview and reads the saved posting
 * back from a fresh database connection.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Tests.Cli;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The posting sheet as the ledger opens it for a new entry.</summary>
[Collection(AppHome.Name)]
public sealed class PostingSheetTests
{
    [Fact]
    public void ANewEntrySaysItsJournalAtOnce()
    {
        // The save callback is an already completed task, so opening the sheet runs nothing
        // outside the view model.
        var sheet = new PostingSheetViewModel(() => Task.CompletedTask);
        sheet.OpenNew(new LedgerData([new Account { Number = 1020, Title = "Bank", Kind = AccountKind.Asset }], []), "2031-05-04");
        // The journal text already names the month of the day passed to OpenNew before any field
        // is set, while the sheet still counts as unchanged.
        Assert.Contains("2031-05", sheet.JournalText);
        Assert.False(sheet.Unsaved.HasChanges);
    }

    [Fact]
    public async Task ANewEntryKeepsTheAmountTickedInAnotherCurrency()
    {
        // Dispatch hands back the task of the async body, so the double await waits for the whole
        // body and lets a failed assert inside it fail the test.
        await await WindowTests.Session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            var window = new MainWindow { DataContext = shell };
            window.Show();
            await shell.LoadAsync();
            shell.NavigateCommand.Execute(Module.Finance);
            var sheet = shell.Ledger.Sheet;
            sheet.OpenNew(new LedgerData([new Account { Number = 1020, Title = "Bank", Kind = AccountKind.Asset, Currency = "CHF" },
                new Account { Number = 4400, Title = "Travel", Kind = AccountKind.Expense, Currency = "EUR" }], []), "2031-05-04");
            // Pending UI jobs and a layout pass let the window build the sheet's controls before
            // the visual tree is searched for the check box.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // Only a box the sheet shows can be ticked.
            window.GetVisualDescendants().OfType<CheckBox>()
                .Single(c => c.IsEffectivelyVisible && c.Content as string == Loc.T("ledgerPage.counterAmount")).IsChecked = true;
            (sheet.Debit, sheet.Credit) = (sheet.Accounts[1], sheet.Accounts[0]);
            (sheet.AmountText, sheet.Text, sheet.CounterAmountText, sheet.CounterCurrency) = ("470", "Hotel in Lyon", "500", "EUR");
            // With the 4400 account held in EUR and a counter amount of 500 EUR, its preview line
            // ends on 500 rather than on the 470 amount.
            Assert.Equal(Formats.Money(500m), sheet.Preview.Single(l => l.Label.StartsWith("4400")).After);
            await sheet.SaveCommand.ExecuteAsync(null);

            // A new connection shows what the save command wrote, not what the view model still
            // holds.
            await using var db = AppServices.OpenDb();
            var posting = (await db.LedgerAsync()).Postings.Single(p => p.Text == "Hotel in Lyon");
            Assert.Equal((500m, "EUR"), (posting.CounterAmount, posting.CounterCurrency));
        }, CancellationToken.None);
    }
}
