/*
 * Fills the PARA sheet to make an area, a project in that area marked done, and a resource with a
 * topic. It reads them back through the page's area tree, reopens the project to check its summary
 * and done date, and archives it. The sheet is one object reused for every record, so each record
 * is opened, filled and saved in turn.
 */
using Trail.Engine.Para;
using Trail.Tests.Cli;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The PARA page's sheet, filled as a user fills it, read back through the tree.</summary>
[Collection(AppHome.Name)]
public sealed class ParaTests
{
    [Fact]
    public async Task AProjectKeepsItsAreaStatusDateAndNotesAndGoesToTheArchive()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            await shell.LoadAsync();
            var (para, sheet) = (shell.Para, shell.Para.Sheet);
            // Opens a new record with the given command, sets its title, runs the extra filling
            // and saves. A sheet still open afterwards means the save failed, and its Message
            // becomes the failure text.
            async Task New(Func<Task> open, string title, Action fill)
            {
                await open();
                sheet.TitleText = title;
                fill();
                await sheet.SaveCommand.ExecuteAsync(null);
                Assert.False(sheet.IsOpen, sheet.Message);
            }
            await New(() => para.NewAreaCommand.ExecuteAsync(null), "Garden", () => { });
            // The choice is looked up each time it is needed, since the sheet's area choices may
            // be rebuilt when a new record opens.
            ParaChoice Garden() => sheet.AreaChoices.Single(c => c.Value == "Garden");
            await New(() => para.NewProjectCommand.ExecuteAsync(null), "Build a shed", () =>
            {
                (sheet.Area, sheet.Summary) = (Garden(), "Wood from the yard");
                sheet.Status = sheet.Statuses.Single(s => s.Status == ParaStatus.Done);
            });
            await New(() => para.NewResourceCommand.ExecuteAsync(null), "Shed plans", () => (sheet.Area, sheet.Topic) = (Garden(), "DIY"));

            var garden = para.Areas.Single(a => a.Title == "Garden");
            var shed = garden.Direct.SelectMany(g => g.Items).Single(p => p.Title == "Build a shed");
            Assert.Equal(ParaStatus.Done, shed.Project.Note.Status);
            // Marking the project done records today's date, which then shows in the row's
            // trailing text.
            Assert.Contains(Formats.Date(AppServices.Today), shed.Trailing);
            Assert.Equal("DIY", garden.Resources.Single(r => r.Title == "Shed plans").Topic);

            await para.EditCommand.ExecuteAsync(shed);
            Assert.Equal(("Wood from the yard", DateTime.Parse(AppServices.Today)), (sheet.Summary, sheet.DoneDate));
            await sheet.ToggleArchiveCommand.ExecuteAsync(null);
            // Archived projects leave the tree until ShowArchived is set; after that, the same
            // project returns flagged as Archived.
            Assert.DoesNotContain(para.Areas.Single(a => a.Title == "Garden").Direct, g => g.Items.Any(p => p.Title == "Build a shed"));
            para.ShowArchived = true;
            Assert.True(para.Areas.Single(a => a.Title == "Garden").Direct.SelectMany(g => g.Items).Single(p => p.Title == "Build a shed").Archived);
        }, CancellationToken.None);
    }
}
