/*
 * Edits one emergency contact and the area it belongs to. OpenNew or Open fills the fields and
 * rebuilds the area list through Offer. SaveAsync checks the title and area, then hands the editor
 * to the page. Deletion runs in two steps: AskDelete raises the confirmation flag, and DeleteAsync
 * carries it out.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Trail.Engine.Notfall;

namespace TrailApp.ViewModels;

/// <summary>
/// Ein Notfallkontakt wird hier angelegt oder geändert, samt dem Bereich,
/// unter dem er steht.
/// </summary>
public partial class NotfallEditor : EditSheet
{
    readonly NotfallViewModel page;

    [ObservableProperty] private bool isNew;

    [ObservableProperty] private string title = "";
    [ObservableProperty] private string text = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string email = "";
    [ObservableProperty] private string location = "";
    [ObservableProperty] private string message = "";

    [ObservableProperty][property: NotAnEdit] private bool isConfirmingDelete;

    public ObservableCollection<NotfallAreaChoice> Choices { get; } = new();
    [ObservableProperty] private NotfallAreaChoice? area;

    public NotfallEditor(NotfallViewModel page)
    {
        this.page = page;
    }

    public Guid? Uid { get; private set; }

    /// <summary>
    /// Unlike the area editor, every area is offered here. An unknown key falls back to the first
    /// choice, and Area stays null only when the page offers none.
    /// </summary>
    void Offer(string key)
    {
        Choices.Clear();
        foreach (var c in page.AreaChoices()) Choices.Add(c);
        Area = Choices.FirstOrDefault(c => c.Key == key) ?? Choices.FirstOrDefault();
    }

    public void OpenNew(string area)
    {
        Uid = null;
        IsNew = true;
        Offer(area);
        // The fields and the message are cleared after the area list is rebuilt, so each new sheet
        // starts empty.
        Title = Text = Phone = Email = Location = Message = "";
        IsConfirmingDelete = false;
        IsOpen = true;
    }

    public void Open(NotfallEntry entry)
    {
        Uid = entry.Uid;
        IsNew = false;
        Offer(page.AreaOf(entry).Key);
        Title = entry.Title;
        Text = entry.Text;
        Phone = entry.Phone;
        Email = entry.Email;
        Location = entry.Location;
        Message = "";
        // The delete confirmation is reset on every open, so a question left pending on an earlier
        // sheet does not carry over.
        IsConfirmingDelete = false;
        IsOpen = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Only the title and area are checked here; unlike areas, no name clash test runs before
        // the page saves.
        if (Title.Trim().Length == 0 || Area is null)
        {
            Message = TrailApp.Localization.Loc.T("notfall.titleNeeded");
            return;
        }
        await page.SaveAsync(this);
        IsOpen = false;
    }

    [RelayCommand] private void Cancel() => Unsaved.Leave();

    [RelayCommand] private void AskDelete() => IsConfirmingDelete = true;

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Without a Uid nothing is deleted, but the sheet still closes; with one, it closes only
        // after the page's delete has finished.
        if (Uid is { } uid) await page.DeleteAsync(uid);
        IsOpen = false;
    }
}
