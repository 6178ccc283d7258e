/*
 * Makes one record in each of five modules through the shell's own view models: a bill, a plan
 * task, a shopping list with an item, a meal for today and a support ticket. It then waits for
 * Home to list all of them and checks that Home's rows open their records in the right module.
 * Everything runs on the UI thread through the window session; the outer await waits for the
 * dispatch and the inner one for the async work itself. Tests in the same xUnit collection run one
 * after another over the same app state, so every lookup picks its record by text.
 */
using Avalonia.Threading;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>Home's overview of today, over records made in the other modules' sheets.</summary>
[Collection(AppHome.Name)]
public sealed class HomeTests
{
    [Fact]
    public async Task TodaysOverviewGathersTheTaskBillShoppingMealAndTicketMadeElsewhere()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            await shell.LoadAsync();
            var today = DateTime.Parse(AppServices.Today);
            await shell.People.NewPersonCommand.ExecuteAsync(null);
            (shell.People.Sheet.GivenName, shell.People.Sheet.FamilyName) = ("Lena", "Home");
            await shell.People.Sheet.SaveCommand.ExecuteAsync(null);
            // The first record on an empty device has every screen read, as the program does.
            await shell.LoadAsync();

            shell.Ledger.Money.NewBillCommand.Execute(null);
            var bill = shell.Ledger.Money.Bill;
            (bill.Company, bill.TitleText, bill.AmountText, bill.DueDate) = ("City Power", "Electricity", "120", today.AddDays(7));
            await bill.SaveCommand.ExecuteAsync(null);
            await shell.Plan.AddCommand.ExecuteAsync(null);
            var task = shell.Plan.Editor;
            (task.Kind, task.Text) = (task.Kinds.Single(k => k.Kind == EditKind.Task), "Call the plumber");
            await task.SaveCommand.ExecuteAsync(null);
            var lists = shell.Ledger.ShoppingLists;
            lists.NewListCommand.Execute(null);
            lists.EditTitle = "Weekly";
            await lists.SaveListCommand.ExecuteAsync(null);
            lists.NewItemText = "Milk";
            await lists.AddItemCommand.ExecuteAsync(null);
            var meals = shell.Food.Plan;
            meals.AddToDayCommand.Execute(meals.Days.Single(d => d.IsToday));
            meals.Sheet.Query = "Lasagne";
            meals.Sheet.UseTextCommand.Execute(null);
            await meals.Sheet.SaveCommand.ExecuteAsync(null);
            Platform.Support = true;
            // Tickets are made only after business is enabled; the command runs only while
            // Business is still null, since the shared app state may already have it enabled.
            if (AppServices.Business is null) await shell.EnableBusinessCommand.ExecuteAsync(null);
            shell.Tickets.NewCommand.Execute(null);
            shell.Tickets.Sheet.TitleText = "Printer jams";
            await shell.Tickets.Sheet.SaveCommand.ExecuteAsync(null);

            // Each save has Home read again on its own.
            var home = shell.Home;
            bool Shows() => home.Tasks.Any(t => t.Text.Contains("Call the plumber")) && home.Bills.Any(b => b.Title == "Electricity")
                && home.Shopping.Any(s => s.Name == "Weekly" && s.Items == "Milk") && home.Meals.Any(m => m.Title == "Lasagne")
                && home.Tickets.Any(t => t.Title == "Printer jams");
            // Polls up to 100 times at 20 ms, about two seconds, pumping queued UI jobs between
            // tries so that Home's reloads can finish.
            for (var i = 0; i < 100 && !Shows(); i++) { Thread.Sleep(20); Dispatcher.UIThread.RunJobs(); }
            // On failure the message lists everything Home shows, so a missing record can be seen
            // in the test output.
            Assert.True(Shows(), string.Join(" | ", home.Tasks.Select(t => t.Text).Concat(home.Bills.Select(b => b.Title))
                .Concat(home.Shopping.Select(s => s.Items)).Concat(home.Meals.Select(m => m.Title)).Concat(home.Tickets.Select(t => t.Title))));
            // The bill was entered as "120", and Home is expected to show it with two decimals.
            Assert.Contains("120.00", home.Bills.Single(b => b.Title == "Electricity").Amount);

            // A row opens its record where it lives.
            shell.OpenDueBillCommand.Execute(home.Bills.Single(b => b.Title == "Electricity"));
            // Opening the bill switches to Finance and opens the same bill sheet the test filled.
            Assert.Equal((Module.Finance, true), (shell.Current, bill.IsOpen));
            var ticket = home.Tickets.Single(t => t.Title == "Printer jams");
            shell.OpenHomeTicketCommand.Execute(ticket);
            Assert.Equal((Module.Tickets, ticket.Uid), (shell.Current, shell.Tickets.SelectedUid));
        }, CancellationToken.None);
    }
}
