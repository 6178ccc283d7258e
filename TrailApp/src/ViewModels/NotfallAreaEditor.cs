/*
 * Edits one custom emergency-number area. OpenNew or Open fills the fields, resets the message and
 * rebuilds the placement list through Offer. The Save and Delete commands then hand the editor
 * itself, or its Uid, back to the owning page, and close the sheet only when that step succeeds.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Trail.Engine.Notfall;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>
/// Ein eigener Bereich unter den Notfallnummern wird hier benannt und hinter
/// <see cref="After"/> eingereiht.
/// </summary>
public partial class NotfallAreaEditor : EditSheet
{
    readonly NotfallViewModel page;

    [ObservableProperty] private bool isNew;

    [ObservableProperty] private string title = "";
    [ObservableProperty] private NotfallAreaChoice? after;
    [ObservableProperty] private string message = "";

    public ObservableCollection<NotfallAreaChoice> Choices { get; } = new();

    public NotfallAreaEditor(NotfallViewModel page)
    {
        this.page = page;
    }

    public Guid? Uid { get; private set; }

    /// <summary>
    /// Rebuilds the placement list from the page's area choices, leaving out the edited area's own
    /// key so an area cannot be placed after itself. The preselection falls back to the last choice
    /// when after matches nothing, so a new area opened with after null lands at the end. After is
    /// null when the list is empty.
    /// </summary>
    void Offer(Guid? self, string? after)
    {
        Choices.Clear();
        foreach (var c in page.AreaChoices())
        {
            if (self is { } u && c.Key == NotfallRules.Key(u)) continue;
            Choices.Add(c);
        }
        After = Choices.FirstOrDefault(c => c.Key == after) ?? Choices.LastOrDefault();
    }

    public void OpenNew()
    {
        Uid = null;
        IsNew = true;
        Title = Message = "";
        Offer(null, null);
        IsOpen = true;
    }

    public void Open(NotfallArea area, string? after)
    {
        Uid = area.Uid;
        IsNew = false;
        Title = area.Title;
        Message = "";
        Offer(area.Uid, after);
        IsOpen = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A blank or whitespace-only title, or a missing placement, is reported before the name
        // clash is looked up; the page receives the trimmed title together with Uid.
        if (Title.Trim().Length == 0 || After is null)
        {
            Message = Loc.T("notfall.titleNeeded");
            return;
        }
        if (page.TitleTaken(Title.Trim(), Uid))
        {
            Message = Loc.T("notfall.areaTaken");
            return;
        }
        // The sheet closes only once the page has saved; if the save throws, it stays open with
        // its input.
        await page.SaveAreaAsync(this);
        IsOpen = false;
    }

    [RelayCommand] private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // An area that was never saved has no Uid, so delete does nothing and the sheet stays
        // open.
        if (Uid is not { } uid) return;
        if (!await page.DeleteAreaAsync(uid))
        {
            Message = Loc.T("notfall.areaNotEmpty");
            return;
        }
        IsOpen = false;
    }
}
