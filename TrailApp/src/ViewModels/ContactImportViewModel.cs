using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.People;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Reads a .vcf another app wrote, or the device's address book, and shows what importing it
/// would change, so the person picks what to keep before anything is written.
/// </summary>
public partial class ContactImportViewModel : ViewModelBase
{
    /// <summary>
    /// Called after a successful import so the owner can reload what it shows.
    /// </summary>
    private readonly Func<Task> _imported;
    private IReadOnlyList<ImportRowView> _rows = Array.Empty<ImportRowView>();

    public ContactImportViewModel(Func<Task> imported)
    {
        _imported = imported;
        Shows = [new FilterChoice<ImportShow>(ImportShow.Changes, Loc.T("people.import.show.changes")),
                 new FilterChoice<ImportShow>(ImportShow.All, Loc.T("people.import.show.all")),
                 new FilterChoice<ImportShow>(ImportShow.New, Loc.T("people.import.show.new")),
                 new FilterChoice<ImportShow>(ImportShow.Found, Loc.T("people.import.show.found")),
                 new FilterChoice<ImportShow>(ImportShow.Unsure, Loc.T("people.import.show.unsure"))];
    }

    [ObservableProperty] public partial bool IsOpen { get; set; }
    [ObservableProperty] public partial string FileName { get; set; } = "";
    [ObservableProperty] public partial string CountText { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial bool CanImport { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>Whether everyone brought in is marked private.</summary>
    [ObservableProperty] public partial bool MarkPrivate { get; set; } = true;

    /// <summary>One list for everyone brought in, blank for none.</summary>
    [ObservableProperty] public partial string ListName { get; set; } = "";

    /// <summary>What the screen shows.</summary>
    public ObservableCollection<ImportRowView> Rows { get; } = [];

    public ObservableCollection<DeviceContactAccount> Accounts { get; } = [];

    /// <summary>Whether this opening came from the device rather than a chosen file.</summary>
    [ObservableProperty] public partial bool IsDevice { get; set; }

    [ObservableProperty]
    private DeviceContactAccount? _account;

    /// <summary>The chosen account's book, read in the background for the screen to bind.</summary>
    public Task Reading { get; private set; } = Task.CompletedTask;

    /// <summary>Set while the accounts are filled in here, so choosing one does not read it a second time.</summary>
    private bool _opening;

    partial void OnAccountChanged(DeviceContactAccount? value)
    {
        // Only a choice made on the device screen starts a read; the task is kept in Reading so
        // the screen can bind to it, and a later choice replaces it.
        if (value != null && IsDevice && !_opening) Reading = ReviewAccountAsync(value);
    }

    public IReadOnlyList<FilterChoice<ImportShow>> Shows { get; }

    [ObservableProperty] private FilterChoice<ImportShow>? _show;

    partial void OnShowChanged(FilterChoice<ImportShow>? value) => Apply();

    /// <summary>The label shown for a card field, or the field itself when it has none.</summary>
    public static string FieldLabel(string field) => field switch
    {
        "givenName" => Loc.T("people.givenName"),
        "familyName" => Loc.T("people.familyName"),
        "jobTitle" => Loc.T("people.jobTitle"),
        "company" => Loc.T("people.company"),
        "birthday" => Loc.T("people.birthday"),
        "email" => Loc.T("people.email"),
        "mobile" => Loc.T("people.mobile"),
        "phone" => Loc.T("people.phone"),
        "address" => Loc.T("people.address"),
        "website" => Loc.T("people.website"),
        "note" => Loc.T("people.import.note"),
        _ => field,
    };

    /// <summary>Opens the pick-a-file sheet and shows what is in it without writing.</summary>
    public async Task OpenAsync()
    {
        IFolderPicker? picker = AppServices.Picker;
        if (picker is null) return;

        string? path = await picker.PickFileAsync(Loc.T("people.import.pick"), "*.vcf");
        if (path is null) return;

        string text;
        try { text = await File.ReadAllTextAsync(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read still opens the screen, empty, with the system's error
            // text as the message.
            Open(Path.GetFileName(path), Array.Empty<ImportCard>(), e.Message);
            return;
        }
        await ReviewAsync(Path.GetFileName(path), text);
    }

    /// <summary>Reads a card file and shows what is in it, importing nothing.</summary>
    public Task ReviewAsync(string fileName, string text)
    {
        // A file review drops any device accounts so the account picker does not offer them
        // alongside the file.
        IsDevice = false;
        Accounts.Clear();
        return ReviewCardsAsync(fileName, VCard.Read(text), Loc.T("people.import.noCards"));
    }

    /// <summary>Lists the device's address books, and shows the first one's cards.</summary>
    public async Task OpenFromDeviceAsync()
    {
        IDeviceContacts? device = Platform.DeviceContacts;
        if (device is null) return;

        IsDevice = true;
        // Clearing the list sets Account to null, and the flag keeps that from counting as a
        // choice by the person.
        _opening = true;
        try { Accounts.Clear(); Account = null; } finally { _opening = false; }
        if (!await device.RequestAccessAsync())
        {
            Open(Loc.T("people.device.title"), Array.Empty<ImportCard>(), Loc.T("people.device.denied"));
            return;
        }

        foreach (DeviceContactAccount account in device.Accounts()) Accounts.Add(account);
        if (Accounts.Count == 0)
        {
            Open(Loc.T("people.device.title"), Array.Empty<ImportCard>(), Loc.T("people.device.noAccounts"));
            return;
        }
        // Selecting the first account here must not start a read through OnAccountChanged; the
        // read is awaited on the next line instead, so the cards are not read twice.
        _opening = true;
        try { Account = Accounts[0]; } finally { _opening = false; }
        await ReviewAccountAsync(Accounts[0]);
    }

    private async Task ReviewAccountAsync(DeviceContactAccount account)
    {
        IDeviceContacts? device = Platform.DeviceContacts;
        if (device is null) return;

        IsBusy = true;
        try
        {
            // The address book is read off the UI thread; everything after the await touches bound
            // properties.
            var cards = await Task.Run(() => device.Read(account.Id));

            // The person has picked another address book since this began, so these cards
            // are no longer the ones to show.
            if (!ReferenceEquals(Account, account)) return;

            string empty = device.IsLimited ? Loc.T("people.device.limitedNone") : Loc.T("people.device.noCards");
            await ReviewCardsAsync(account.Title, cards, empty);
            // These notes replace the empty message from ReviewCardsAsync, and only when at least
            // one card came back, so an empty book keeps its own message.
            if (cards.Count > 0 && device.IsLimited) Message = Loc.T("people.device.limited");
            else if (cards.Count > 0 && !account.HasGroups) Message = Loc.T("people.device.noGroups");
        }
        finally { IsBusy = false; }
    }

    private async Task ReviewCardsAsync(string source, IReadOnlyList<VCardEntry> cards, string whenEmpty)
    {
        IReadOnlyList<ImportCard> rows;
        await using (var db = AppServices.OpenDb())
        {
            var people = await Trail.Data.Stores.ContactsAsync(db);
            // The stored people and their notes are read inside one database session, which is
            // closed before the screen is filled.
            rows = ContactImport.Plan(people, cards, await ContactImporting.NotesAsync(db, people));
        }
        // The empty-source message is shown only when the source had no cards at all, not when
        // cards were read but produced no rows.
        Open(source, rows, cards.Count == 0 ? whenEmpty : "");
    }

    private void Open(string fileName, IReadOnlyList<ImportCard> rows, string message)
    {
        FileName = fileName;
        _rows = rows.Select(r => new ImportRowView(r)).ToList();
        // With no rows the count line is blank rather than four zeros.
        CountText = rows.Count == 0 ? "" : Loc.T("people.import.counts",
            rows.Count(r => r.Status == ImportStatus.New),
            rows.Count(r => r.Status == ImportStatus.Found),
            rows.Count(r => r.Status == ImportStatus.Unsure),
            rows.Count(r => r.Status == ImportStatus.Unchanged));
        // Each opening resets the list name and the private mark, so choices from an earlier file
        // or account do not carry into this one.
        Message = message;
        ListName = "";
        MarkPrivate = true;
        // A viewer without edit rights still sees the comparison but cannot import.
        CanImport = rows.Count > 0 && AppServices.CanEdit;
        // Setting Show runs Apply through OnShowChanged only when the value differs, so the
        // explicit Apply below is what refreshes the rows when the filter was already Changes.
        Show = Shows[0];
        Apply();
        IsOpen = true;
    }

    private void Apply()
    {
        Rows.Clear();
        // With no filter chosen, the screen falls back to the same view as the first choice in
        // Shows.
        ImportShow show = Show?.Value ?? ImportShow.Changes;
        foreach (var row in _rows.Where(r => show switch
        {
            ImportShow.All => true,
            ImportShow.New => r.Row.Status == ImportStatus.New,
            ImportShow.Found => r.Row.Status == ImportStatus.Found,
            ImportShow.Unsure => r.Row.Status == ImportStatus.Unsure,
            _ => r.Row.Status != ImportStatus.Found || r.Row.Merge.ChangesAnything,
        })) Rows.Add(row);
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task Import()
    {
        // Guards against a second run while one is in progress, and against importing again after
        // a success has turned CanImport off.
        if (!CanImport || IsBusy) return;
        IsBusy = true;
        try
        {
            ImportResult result;
            await using (var db = AppServices.OpenDb())
            {
                var writer = AppServices.WriterFor(db);
                // Without a writer for this database the method returns before anything is
                // written, leaving the rows open to try again.
                if (writer is null) return;
                result = await ContactImporting.ApplyAsync(db, writer,
                    [.. _rows.Select(r => r.Decision())], MarkPrivate, ListName);
            }
            // One import per opening; the screen has to be opened again to import once more.
            CanImport = false;
            Message = Loc.T("people.import.done", result.Made, result.Changed, result.Companies, result.Lists);
            // The caller's refresh runs after the database session above has closed, and IsBusy
            // stays set until it finishes.
            await _imported();
        }
        finally { IsBusy = false; }
    }
}

/// <summary>Cards another app published and a change here means should not be written back as they are.</summary>
public partial class HeldCardView : ObservableObject
{
    private readonly Func<HeldCard, bool, Task> _decide;
    public HeldCardView(HeldCard held, Func<HeldCard, bool, Task> decide)
    {
        _decide = decide;
        Held = held;
        Title = held.Ours.Title;
        // Linking is worded differently from an ordinary change so the person can tell why the
        // card was held.
        Why = held.Linking ? Loc.T("people.publish.linking") : Loc.T("people.publish.changed");
        Says = ContactPublishViewModel.Summary(held.Merge);
    }

    public HeldCard Held { get; }
    public string Title { get; }
    public string Why { get; }
    public string Says { get; }

    /// <summary>
    /// True takes the other app's version of the card; Keep passes false.
    /// </summary>
    [RelayCommand] private Task Take() => _decide(Held, true);
    [RelayCommand] private Task Keep() => _decide(Held, false);
}

/// <summary>Something here that the other file no longer carries, offered back.</summary>
public partial class DeletedCardView : ObservableObject
{
    private readonly Func<PublishedCard, bool, Task> _decide;
    public DeletedCardView(PublishedCard card, Func<PublishedCard, bool, Task> decide)
    {
        _decide = decide;
        Card = card;
        Title = card.Card.Title;
    }

    public PublishedCard Card { get; }
    public string Title { get; }

    /// <summary>
    /// Passing false writes this card back out again; DeleteHere passes true to remove it locally
    /// instead.
    /// </summary>
    [RelayCommand] private Task WriteAgain() => _decide(Card, false);
    [RelayCommand] private Task DeleteHere() => _decide(Card, true);
}
