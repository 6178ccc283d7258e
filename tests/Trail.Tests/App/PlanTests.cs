using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The Plan page's calendars panel, pressed as a user would.</summary>
[Collection(AppHome.Name)]
public sealed class PlanTests
{
    [Fact]
    public async Task RemovingACalendarAsksAndTheAnswerDecides()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            var window = new MainWindow { DataContext = shell };
            window.Show();
            await shell.LoadAsync();
            shell.NavigateCommand.Execute(Module.Plan);
            var calendars = shell.Plan.Calendars;
            await shell.Plan.ManageCalendarsCommand.ExecuteAsync(null);
            calendars.NewName = "Leaving soon";
            await calendars.AddCommand.ExecuteAsync(null);
            var row = calendars.Rows.Single(r => r.Name == "Leaving soon");

            // Only what the page shows can be pressed.
            async Task Press(IRelayCommand command)
            {
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
                var button = window.GetVisualDescendants().OfType<Button>()
                    .Single(b => b.Command == command && b.CommandParameter == row && b.IsEffectivelyVisible);
                if (command is IAsyncRelayCommand later) await later.ExecuteAsync(row);
                else command.Execute(row);
            }

            await Press(calendars.RemoveCommand);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(),
                t => t.Text == row.RemoveText && t.IsEffectivelyVisible && t.Text.Contains("Leaving soon"));
            await Press(calendars.CancelRemoveCommand);
            Assert.Contains(calendars.Rows, r => r.Name == "Leaving soon");

            await Press(calendars.RemoveCommand);
            await Press(calendars.ConfirmRemoveCommand);
            await calendars.OpenAsync();
            Assert.DoesNotContain(calendars.Rows, r => r.Name == "Leaving soon");
        }, CancellationToken.None);
    }
}
