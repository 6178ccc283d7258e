using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.People;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The slide-over that names a list and deletes one. <c>saved</c> goes back only for
/// saves and deletes, so leaving the panel never reaches into the database behind the screen that
/// owns it.</summary>
public partial class ContactListSheetViewModel : EditSheet
{
    private readonly Func<Task> saved;
    private ContactList? _list;
    private IReadOnlyList<ContactList> _others = [];
    private IReadOnlyList<Contact> _contacts = [];

    public ContactListSheetViewModel(Func<Task> saved) => this.saved = saved;

    /// <summary>The list the last save wrote, so a screen can follow it through the rename
    /// rather than asking which one is new.</summary>
    public Guid? LastSaved { get; private set; }

    [ObservableProperty] private bool isNew = true;
    [ObservableProperty] private string titleText = "";
    [ObservableProperty] private string description = "";
    [ObservableProperty] private string message = "";

    /// <param name="list">null to add one.</param>
    /// <param name="all">The lists on file, to require a fresh title and to spare the list being
    /// edited.</param>
    /// <param name="contacts">The day's contacts, so a delete can take the list off each one rather
    /// than leave a dangling reference.</param>
    public void Open(ContactList? list, IReadOnlyList<ContactList> all, IReadOnlyList<Contact> contacts)
    {
        _list = list;
        // Reference comparison leaves out only the instance being edited, so a rename may keep its
        // own title while another list with the same title still blocks it.
        _others = [.. all.Where(l => l != list)];
        _contacts = contacts;
        IsNew = list is null;
        TitleText = list?.Title ?? "";
        Description = list?.Description ?? "";
        Message = "";
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task Save()
    {
        // Trimmed before both checks, so "  Work " collides with "work" and an all-space title
        // counts as empty.
        var title = TitleText.Trim();
        if (title.Length == 0) { Message = Loc.T("people.listNeedsTitle"); return; }
        // Culture-aware and case-blind: titles differing only in case are taken as the same.
        if (_others.Any(l => string.Equals(l.Title, title, StringComparison.CurrentCultureIgnoreCase)))
        { Message = Loc.T("people.listTaken"); return; }

        var answers = new Dictionary<string, JsonElement>
        {
            ["title"] = Writes.Json(title),
            ["description"] = Writes.Json(Writes.Blank(Description)),
        };
        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            // With no writer the panel stays open and saved is not called, so nothing behind it is
            // reloaded.
            if (writer is null) { return; }
            if (_list is null) { LastSaved = await writer.AddAsync("contactList", answers); }
            else
            {
                // The old title and description go in beside the new answers, so the writer is
                // given both what was on file and what replaces it.
                await Writes.SaveAsync(writer, "contactList", _list.Uid,
                    new Dictionary<string, JsonElement>
                    {
                        ["title"] = Writes.Json(_list.Title),
                        ["description"] = Writes.Json(_list.Description),
                    }, answers);
                LastSaved = _list.Uid;
            }
        }
        IsOpen = false;
        await saved();
    }

    [RelayCommand]
    private async Task Delete()
    {
        var list = _list;
        if (list is null) { return; }
        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            if (writer is null) { return; }
            // The list goes off each contact before it goes, not after.
            foreach (var contact in _contacts.Where(c => c.Lists.Contains(list.Uid)))
            {
                await writer.EditAsync("contact", contact.Uid, new Dictionary<string, JsonElement>
                {
                    ["lists"] = Writes.Json(contact.Lists.Where(l => l != list.Uid).Select(l => l.ToString())),
                });
            }
            await writer.DeleteAsync("contactList", list.Uid);
        }
        // Cleared so a screen following LastSaved does not reselect the deleted list.
        LastSaved = null;
        IsOpen = false;
        await saved();
    }
}
