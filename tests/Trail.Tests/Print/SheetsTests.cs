/*
 * Drives the app's view models to create records in the ledger, retirement, trip and food-order
 * modules, then presses each print command. For every press it checks that exactly one PDF reached
 * the save dialog and that the PDF holds the record's text. The dialog is swapped for Kept at the
 * start and put back at the end. Everything runs inside the shared window session's dispatcher, so
 * print commands that finish through the UI queue need that queue pumped by hand. The
 * recovery-code sheets are checked by calling their static builders directly.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Travel;
using Trail.Tests.App;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using UglyToad.PdfPig;
using Xunit;

namespace Trail.Tests.Print;

/// <summary>Every print button of the window, pressed over records made in its module's sheets.</summary>
[Collection(AppHome.Name)]
public sealed class SheetsTests
{
    /// <summary>The save dialog: it keeps what it is handed.</summary>
    private sealed class Kept : IFolderPicker
    {
        /// <summary>
        /// Every PDF passed to SaveFileAsync, in call order; Printed compares the count before and
        /// after a press and reads the newest entry.
        /// </summary>
        public readonly List<byte[]> Files = [];
        public Task<string?> PickFolderAsync(string title) => Task.FromResult<string?>(null);
        public Task<string?> PickFileAsync(string title, string pattern) => Task.FromResult<string?>(null);
        public Task<bool> OpenFileAsync(string path) => Task.FromResult(false);
        /// <summary>
        /// Returns the suggested name as the saved path, so the command sees a completed save,
        /// while the other picker calls all report a cancel.
        /// </summary>
        public Task<string?> SaveFileAsync(string title, string suggestedName, byte[] content, SaveKind kind)
        {
            Files.Add(content);
            return Task.FromResult<string?>(suggestedName);
        }
    }

    /// <summary>
    /// Joins all words of all pages with single spaces, so an expected phrase split into several
    /// words, such as the recovery code groups, can still be found.
    /// </summary>
    private static string Text(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join(" ", document.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
    }

    [Fact]
    public async Task EachPrintButtonSavesItsSheetAsAPdfHoldingTheRecord()
    {
        var session = WindowTests.Session;
        // Dispatch hands back the task of the async body; the outer await gets that task and the
        // inner one waits for the body, so its assertion failures fail the test.
        await await session.Dispatch(async () =>
        {
            var (kept, before) = (new Kept(), AppServices.Picker);
            AppServices.Picker = kept;
            var shell = new MainViewModel();
            await shell.LoadAsync();
            async Task Printed(IAsyncRelayCommand press, string expected)
            {
                var count = kept.Files.Count;
                // The sheet is drawn off the window's thread; its answer comes back through the window's queue.
                var pressed = press.ExecuteAsync(null);
                // The test already runs on the UI thread, so nothing else drains the dispatcher;
                // without RunJobs the queued continuation would never run and this loop would
                // never end.
                while (!pressed.IsCompleted) { Thread.Sleep(10); Dispatcher.UIThread.RunJobs(); }
                await pressed;
                // Exactly one file per press: a print that saved nothing, or saved twice, fails
                // here.
                Assert.Equal(count + 1, kept.Files.Count);
                Assert.Contains(expected, Text(kept.Files[^1]));
            }

            var ledger = shell.Ledger;
            ledger.OpenChartTemplateCommand.Execute(null);
            await ledger.ChartImport.ImportCommand.ExecuteAsync(null);
            // The first records on an empty device have every screen read, as the program does.
            await shell.LoadAsync();
            ledger.NewPostingCommand.Execute(null);
            var posting = ledger.Sheet;
            (posting.Text, posting.AmountText) = ("Weekly groceries", "84.50");
            (posting.Debit, posting.Credit) = (posting.Accounts.Single(a => a.Account.Number == 4000), posting.Accounts.Single(a => a.Account.Number == 1020));
            await posting.SaveCommand.ExecuteAsync(null);
            ledger.EditBudgetCommand.Execute(null);
            ledger.BudgetEditor.AddLineCommand.Execute(null);
            var line = ledger.BudgetEditor.Lines[^1];
            (line.Account, line.AmountText) = (line.Accounts.Single(a => a.Account.Number == 4000), "400");
            await ledger.BudgetEditor.SaveCommand.ExecuteAsync(null);
            // Selecting 1020, the posting's credit account, puts the groceries posting on the
            // statement tab.
            ledger.SelectedAccount = ledger.AccountChoices.Single(a => a.Account.Number == 1020);
            // Each ledger tab prints its own sheet: the account list shows 4000, the statement
            // shows the posting text, and the budget shows 4,800.00, which is twelve times the 400
            // entered on the budget line.
            foreach (var (tab, expected) in new[] { (LedgerTab.Accounts, "4000"), (LedgerTab.Statement, "Weekly groceries"), (LedgerTab.Budget, "4,800.00") })
            {
                ledger.ShowTabCommand.Execute(tab);
                await Printed(ledger.SavePdfCommand, expected);
            }
            ledger.Retirement.NewPlanCommand.Execute(null);
            (ledger.Retirement.PlanSheet.Title, ledger.Retirement.PlanSheet.Person1) = ("Our pension", "Anna");
            await ledger.Retirement.PlanSheet.SaveCommand.ExecuteAsync(null);
            await Printed(ledger.Retirement.PrintCommand, "Our pension");

            var trips = shell.Trips;
            // AppServices.Today is held as text; trip dates are set 30 and 37 days ahead of it, a
            // seven-night stay.
            var today = DateTime.Parse(AppServices.Today);
            await trips.NewTripCommand.ExecuteAsync(null);
            (trips.TripSheet.TitleText, trips.TripSheet.DepartureDay, trips.TripSheet.ReturnDay) = ("Lisbon spring", today.AddDays(30), today.AddDays(37));
            await trips.TripSheet.SaveCommand.ExecuteAsync(null);
            trips.AddNightCommand.Execute(null);
            (trips.LineSheet.AccommodationTitle, trips.LineSheet.CostText) = ("Hotel Alfama", "640");
            await trips.LineSheet.SaveCommand.ExecuteAsync(null);
            // The sheet's message is passed in so that a refused save reports why it was refused.
            Assert.False(trips.LineSheet.IsOpen, trips.LineSheet.Message);
            trips.PrintTripCommand.Execute(null);
            // Every print choice the trip offers is saved in turn, and each one must carry the
            // night's accommodation title.
            foreach (var choice in trips.Print.Choices)
            {
                trips.Print.ChooseCommand.Execute(choice);
                await Printed(trips.Print.SaveCommand, "Hotel Alfama");
            }
            await trips.NewPlaceCommand.ExecuteAsync(PlaceType.Country);
            trips.PlaceSheet.TitleText = "Portugal";
            await trips.PlaceSheet.SaveCommand.ExecuteAsync(null);
            await Printed(trips.Place.PrintCommand, "Portugal");

            var orders = shell.Food.Orders;
            await orders.NewOrderCommand.ExecuteAsync(null);
            (orders.Sheet.Supplier, orders.Sheet.Number) = ("Pizza Roma", "A-17");
            await orders.Sheet.SaveCommand.ExecuteAsync(null);
            orders.OpenOrderCommand.Execute(orders.Rows.Single(r => r.Company == "Pizza Roma"));
            await Printed(orders.PrintCommand, "Pizza Roma");

            // The recovery sheets, as the sealed spaces' print button makes them.
            Assert.Contains("K7QX 4M2P", Text(DevicesViewModel.RecoveryCodePdf("K7QX-4M2P", null)));
            Assert.Contains("K7QX 4M2P", Text(DevicesViewModel.HealthRecoveryCodePdf("K7QX-4M2P", null)));
            // Restores the dialog that was in place before the test so later tests in the
            // collection get it back.
            AppServices.Picker = before;
        }, CancellationToken.None);
    }
}
