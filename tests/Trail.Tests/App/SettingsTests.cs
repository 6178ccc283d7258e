/*
 * Tests two settings paths the shell joins: module choices feeding the navigation list, and a
 * sealed space's backups, restore and removal.
 */
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>Settings: the module choices and a space's backups and removal, as the shell joins them.</summary>
[Collection(AppHome.Name)]
public sealed class SettingsTests
{
    [Fact]
    public async Task AModuleHiddenOrRenamedInTheChoicesIsFollowedByTheNavigation()
    {
        var session = WindowTests.Session;
        // The body is synchronous, so a single await of the dispatched work is enough.
        await session.Dispatch(() =>
        {
            var shell = new MainViewModel();
            var trips = shell.ModuleChoices.Single(c => c.Module == Module.Trips);
            var food = shell.NameChoices.Single(c => c.Module == Module.Food);
            // The finally block puts the shown flag and the empty name back, so other tests on the
            // shared home see Trips and Food as before, even when an assert fails.
            try
            {
                trips.IsShown = false;
                food.Name = "Kitchen";
                // Hiding a choice takes its module out of the navigation at once, without a
                // reload.
                Assert.DoesNotContain(shell.Modules, m => m.Module == Module.Trips);
                Assert.Equal("Kitchen", shell.Modules.Single(m => m.Module == Module.Food).Label);
                // The new name shows both in the navigation and in the choices list.
                Assert.Equal("Kitchen", shell.ModuleChoices.Single(c => c.Module == Module.Food).Label);
            }
            finally
            {
                trips.IsShown = true;
                food.Name = "";
            }
            Assert.Contains(shell.Modules, m => m.Module == Module.Trips);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task ASpaceIsBackedUpUnderItsTabRestoredAndRemovedAfterItsQuestion()
    {
        var shell = new MainViewModel();
        // The Notfall space is set up first, so the backup has a space copy to list.
        await shell.SetUpNotfallCommand.ExecuteAsync(null);
        var backup = shell.Backup;
        // A backup taken now writes the space's copy that the tab below shows.
        await backup.TakeNowCommand.ExecuteAsync(null);

        backup.ShowTabCommand.Execute(BackupTab.Notfall);
        Assert.True(backup.ShowsNotfallTab);
        Assert.NotEmpty(backup.SpaceCopies);
        var copy = backup.SpaceCopies[0];
        var kept = backup.SpaceCopies.Count;
        Assert.Equal(SpaceKind.Notfall, copy.Space);
        // A space copy is listed only under its space's tab, never among the general copies.
        Assert.DoesNotContain(backup.Copies, c => c.File.Path == copy.File.Path);
        // Asking records the chosen copy, and Restore acts on that recorded copy.
        backup.AskRestoreCommand.Execute(copy);
        await backup.RestoreCommand.ExecuteAsync(null);
        // The file it replaced is kept beside it, under the same tab.
        Assert.Equal(kept + 1, backup.SpaceCopies.Count);

        // Asking alone leaves the module in the navigation; only the remove command takes it out.
        shell.AskRemoveSpaceCommand.Execute(SpaceKind.Notfall);
        Assert.Contains(shell.Modules, m => m.Module == Module.Notfall);
        await shell.RemoveSpaceCommand.ExecuteAsync(null);
        Assert.DoesNotContain(shell.Modules, m => m.Module == Module.Notfall);
        // The removal leaves exactly one entry in the backup's removed list.
        Assert.Single(backup.Removed);
    }
}
