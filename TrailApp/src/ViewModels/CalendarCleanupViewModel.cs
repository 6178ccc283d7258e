/*
 * Lists, for each editable workspace, the groups of dated meeting and span entries that the
 * calendar cleanup plan proposes to remove, and deletes the checked groups after a confirmation
 * step. ReadAsync fills Rows with one CleanupRow per planned group. AskRemove totals the checked
 * entries and switches to confirming. RemoveAsync deletes them through each workspace's writer and
 * reports progress in Status. Afterwards it clears the rows, starts a sync on every workspace and
 * awaits the changed callback; IsBusy brackets both the read and the removal.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Calendar;

namespace TrailApp.ViewModels;

/// One group of imported calendar entries that cleanup offers to remove,
/// within one workspace.
public sealed partial class CleanupRow(
    Workspace space,
    string spaceName,
    CleanupGroup group,
    string label) : ObservableObject
{
    public Workspace Space { get; } = space;
    public CleanupGroup Group { get; } = group;
    public string Label { get; } = label;
    public string Detail { get; } = spaceName + " · " +
        Loc.T("cleanup.count", group.Entries.Count);

    /// <summary>
    /// Rows whose reason is Missing start checked, and all other reasons start unchecked.
    /// </summary>
    [ObservableProperty]
    public partial bool IsChecked { get; set; } = group.Reason == CleanupReason.Missing;
}

public partial class CalendarCleanupViewModel(Func<Task> changed) : ViewModelBase
{
    public ObservableCollection<CleanupRow> Rows { get; } = [];

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// The confirmation step before anything is removed.
    [ObservableProperty]
    public partial bool IsConfirming { get; set; }

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    [ObservableProperty]
    public partial bool HasRows { get; set; }

    [RelayCommand]
    private async Task ReadAsync()
    {
        IsBusy = true;
        IsConfirming = false;
        Rows.Clear();
        try
        {
            // Only workspaces that allow editing are scanned, so only they can produce rows.
            foreach (var space in AppServices.Spaces.Where(s => s.CanEdit))
            {
                IReadOnlyList<CleanupGroup> groups;
                await using (var db = space.OpenDb())
                {
                    // The uids of the workspace's current calendars go to Plan together with the
                    // entries.
                    var known = (await Calendars.CalendarsAsync(db))
                        .Select(c => c.Uid).ToList();
                    // Only entries with a day and a kind of meeting or span are read, untracked
                    // and projected to uid, calendar and source.
                    var rows = await db.PeriodEntries
                        .AsNoTracking()
                        .Where(e => e.Day != null && (e.Kind == "meeting" ||
                                                      e.Kind == "span"))
                        .Select(e => new { e.Uid, e.Calendar, e.Source })
                        .ToListAsync();
                    var entries = rows.Select(e => new CleanupEntry(
                        e.Uid, e.Calendar, e.Source));
                    groups = CalendarCleanup.Plan(entries, known);
                }

                var spaceName = CalendarReads.SpaceName(space);
                foreach (var group in groups)
                    Rows.Add(new CleanupRow(space, spaceName, group,
                        group.Reason == CleanupReason.Missing
                            ? Loc.T("cleanup.missing")
                            : Loc.T("cleanup.imported", group.Key)));
            }
            HasRows = Rows.Count > 0;
            Status = HasRows ? "" : Loc.T("cleanup.nothing");
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private void AskRemove()
    {
        // The total counts entries, not rows: two checked rows of 3 and 5 entries give 8, and 0
        // leaves the confirmation step closed.
        var count = Rows.Where(r => r.IsChecked)
            .Sum(r => r.Group.Entries.Count);
        if (count == 0) return;
        Status = Loc.T("cleanup.confirmText", count);
        IsConfirming = true;
    }

    [RelayCommand]
    private void CancelRemove()
    {
        IsConfirming = false;
        Status = "";
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        IsConfirming = false;
        IsBusy = true;
        var done = 0;
        try
        {
            // Grouping the checked rows by workspace opens each database once for all of its
            // entries.
            foreach (var space in Rows.Where(r => r.IsChecked)
                         .GroupBy(r => r.Space))
            {
                await using var db = space.Key.OpenDb();
                var writer = space.Key.WriterFor(db);
                // A workspace without a writer is skipped, and its entries are not added to the
                // count.
                if (writer is null) continue;
                foreach (var uid in space.SelectMany(r => r.Group.Entries))
                {
                    await writer.DeleteAsync("entry", uid);
                    if (++done % 200 == 0)
                        Status = Loc.T("cleanup.progress", done);
                }
            }
            Status = Loc.T("cleanup.done", done);
        }
        catch (Exception ex)
        {
            Problems.Log(ex);
            // The reported count covers only the deletions made before the exception, and later
            // workspaces are not attempted.
            Status = Loc.T("cleanup.failed", done, ex.Message);
        }
        finally { IsBusy = false; }

        foreach (var space in AppServices.Spaces) space.Sync.SyncAsync();
        // The rows are cleared whether the removal succeeded or failed.
        Rows.Clear();
        HasRows = false;
        await changed();
    }
}
