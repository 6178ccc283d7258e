/*
 * Drives the shell on the shared UI session to create one record each for people, projects, meals
 * and tickets. It then types into the search box until results from all four modules are present.
 * Finally it opens each result and checks that the shell lands on the right module, closes the
 * search and selects the record there.
 */
using Avalonia.Threading;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The search box over records made in four modules' sheets, and the results opening them.</summary>
[Collection(AppHome.Name)]
public sealed class SearchTests
{
    [Fact]
    public async Task TheSearchBoxFindsRecordsOfEveryModuleAndOpensEachWhereItLives()
    {
        // The session is shared with the window tests, and the double await waits for the whole
        // async body.
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            await shell.LoadAsync();
            await shell.People.NewPersonCommand.ExecuteAsync(null);
            (shell.People.Sheet.GivenName, shell.People.Sheet.FamilyName) = ("Hanna", "Harbour");
            await shell.People.Sheet.SaveCommand.ExecuteAsync(null);
            // The first record on an empty device has every screen read, as the program does.
            await shell.LoadAsync();
            await shell.Para.NewProjectCommand.ExecuteAsync(null);
            shell.Para.Sheet.TitleText = "Harbour clean-up";
            await shell.Para.Sheet.SaveCommand.ExecuteAsync(null);
            await shell.Food.NewMealCommand.ExecuteAsync(null);
            shell.Food.Sheet.TitleText = "Harbour fish soup";
            await shell.Food.Sheet.SaveCommand.ExecuteAsync(null);
            // Support is switched on before the business space is enabled, and the space is
            // enabled only if an earlier test on the shared home has not done so already.
            Platform.Support = true;
            if (AppServices.Business is null) await shell.EnableBusinessCommand.ExecuteAsync(null);
            shell.Tickets.NewCommand.Execute(null);
            shell.Tickets.Sheet.TitleText = "Harbour gate broken";
            await shell.Tickets.Sheet.SaveCommand.ExecuteAsync(null);

            // Each save has the index read again on its own.
            shell.OpenSearchCommand.Execute(null);
            Module[] modules = [Module.People, Module.Para, Module.Food, Module.Tickets];
            // The modules of the current results are sorted, so the comparison does not depend on
            // the order of the results.
            Module[] Found() => [.. shell.Search.Results.Select(r => SearchViewModel.ModuleOf(r.Item.Target)).Order()];
            // Results arrive later, so the loop tries at most 100 times, sleeping 20 ms and
            // running pending UI jobs each pass (about two seconds in all). The query alternates
            // between two spellings so every pass sets a different value.
            for (var i = 0; i < 100 && !Found().SequenceEqual(modules.Order()); i++)
            {
                shell.Search.Query = i % 2 == 0 ? "harbour" : "Harbour";
                Thread.Sleep(20);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Equal(modules.Order(), Found());

            // ToDictionary throws if two results share a module, so exactly one result per module
            // is needed here.
            var found = shell.Search.Results.ToDictionary(r => SearchViewModel.ModuleOf(r.Item.Target));
            // A ticket opens on the Tickets tab, whichever tab Tickets was left on.
            shell.Tickets.ShowDefectsTabCommand.Execute(null);
            foreach (var (module, result) in found)
            {
                await shell.OpenResultCommand.ExecuteAsync(result);
                // Opening a result switches to its module and closes the search.
                Assert.Equal((module, false), (shell.Current, shell.Search.IsOpen));
            }
            Assert.Equal("Hanna Harbour", shell.People.Selected?.Title);
            // The project is found through the single highlighted item across all areas and
            // groups.
            Assert.Equal("Harbour clean-up", shell.Para.Areas.SelectMany(a => a.Direct).SelectMany(g => g.Items).Single(p => p.IsHighlighted).Title);
            Assert.Equal(found[Module.Food].Item.Key, shell.Food.SelectedMeal);
            // The ticket's key parses as its Guid, and opening it also brings back the tickets tab
            // left on defects.
            Assert.Equal((Guid.Parse(found[Module.Tickets].Item.Key), true), (shell.Tickets.SelectedUid, shell.Tickets.ShowsTickets));
        }, CancellationToken.None);
    }
}
