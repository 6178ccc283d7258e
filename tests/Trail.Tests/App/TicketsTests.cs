/*
 * Shows a tickets page in a window on the shared UI session, with a log sink catching binding
 * errors. It fills every field of a new ticket, saves it, adds a comment and edits that comment. A
 * fresh view model then reads everything back, and the defects tab and its sheet are drawn last.
 * The test fails if anything reached the sink during all of this.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The tickets page on the business space, its sheets drawn without a screen.</summary>
[Collection(AppHome.Name)]
public sealed class TicketsTests
{
    [Fact]
    public async Task ATicketMadeOnTheSheetReadsBackWithEveryFieldAndItsCommentIsEdited()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            // The sink is set before the window is built, so binding errors raised while it is
            // drawn are caught.
            var errors = new WindowTests.BindingErrors();
            Avalonia.Logging.Logger.Sink = errors;
            Platform.Support = true;
            // The business space is enabled only if an earlier test on the shared home has not
            // done so already.
            if (AppServices.Business is null) AppServices.EnableBusiness();
            var tickets = new TicketsViewModel();
            var window = new Window { Content = new TicketsView { DataContext = tickets } };
            window.Show();
            await tickets.LoadAsync();

            tickets.NewCommand.Execute(null);
            var sheet = tickets.Sheet;
            sheet.TitleText = "Printer jams";
            sheet.Number = "T-1";
            // Type and stage are picked from the sheet's option lists by their Value, and they are
            // compared by Value again on the read.
            sheet.Type = sheet.Types.Single(t => t.Value == "Complaint");
            sheet.Stage = sheet.Stages.Single(s => s.Value == "Done");
            (sheet.Prio, sheet.Owner, sheet.Country) = ("High", "Anna", "DE");
            (sheet.Created, sheet.Deadline, sheet.Done, sheet.Closed) =
                (new DateTime(2026, 1, 5), new DateTime(2026, 2, 1), new DateTime(2026, 1, 20), new DateTime(2026, 1, 25));
            (sheet.Detected, sheet.Target, sheet.Defect, sheet.Escalated) = ("5.1", "5.3", "D-7", "Vendor");
            (sheet.Ir, sheet.Impact, sheet.Outcome) = (true, "Customers", "Fixed");
            // A layout pass with every field set draws the filled sheet, so its bindings reach the
            // sink before the save.
            window.UpdateLayout();
            await sheet.SaveCommand.ExecuteAsync(null);
            // A successful save closes the sheet.
            Assert.False(sheet.IsOpen);

            tickets.NewComment = "First note";
            await tickets.AddCommentCommand.ExecuteAsync(null);
            // A comment is changed by putting it into edit mode, setting its draft and then saving
            // that draft.
            tickets.Comments.Single().EditCommand.Execute(null);
            tickets.Comments.Single().Draft = "First note, edited";
            window.UpdateLayout();
            await tickets.Comments.Single().SaveCommand.ExecuteAsync(null);

            // A fresh page reads the ticket back as the program does after a restart.
            var again = new TicketsViewModel();
            await again.LoadAsync();
            // The uid selected on the first page after the save picks the same ticket on the new
            // page.
            again.Select(tickets.SelectedUid!.Value);
            again.EditCommand.Execute(null);
            var read = again.Sheet;
            Assert.Equal(("Printer jams", "T-1", "Complaint", "Done", "High", "Anna", "DE"),
                (read.TitleText, read.Number, read.Type?.Value, read.Stage?.Value, read.Prio, read.Owner, read.Country));
            Assert.Equal((new DateTime(2026, 1, 5), new DateTime(2026, 2, 1), new DateTime(2026, 1, 20), new DateTime(2026, 1, 25)),
                (read.Created, read.Deadline, read.Done, read.Closed));
            Assert.Equal(("5.1", "5.3", "D-7", "Vendor", true, "Customers", "Fixed"),
                (read.Detected, read.Target, read.Defect, read.Escalated, read.Ir, read.Impact, read.Outcome));
            Assert.Equal("First note, edited", again.Comments.Single().Text);

            // The defects tab and its sheet are drawn too.
            tickets.ShowDefectsTabCommand.Execute(null);
            // Running UI jobs and a layout pass draws the defects sheet before the errors are
            // counted.
            tickets.Defects.NewCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // On failure the message lists each distinct binding error once.
            Assert.True(errors.Said.Count == 0, string.Join("\n", errors.Said.Distinct()));
        }, CancellationToken.None);
    }
}
