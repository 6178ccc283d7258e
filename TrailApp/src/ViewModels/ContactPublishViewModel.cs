/*
 * Publishes the app's cards to a chosen device contact account and its occasions to a chosen
 * device calendar, and lists what the publisher is holding for the user to decide. OpenAsync fills
 * the pickers with _loading set, so restoring saved choices neither saves settings nor publishes.
 * After that, each new choice saves its setting and starts a publish, stored in Reading. Show
 * rebuilds every list and status text from the publisher's Last, Held, Deleted and Removing state
 * after each publish or decision. Decisions that change local cards await the changed callback
 * before Show runs.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.People;
using TrailApp.Services;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// The publish sheet. It lists every device account the phone can write to; choosing one stamps it
/// on every card and publishes at once, so changes flow back there with no cloud in between. A
/// card the device account has already edited waits here until the user keeps or takes each one —
/// nothing is overwritten without being asked.
public partial class ContactPublishViewModel : ViewModelBase
{
    private readonly ContactPublisher _publisher;
    /// <summary>
    /// Awaited after a decision that rewrote or deleted local cards, so the owner can reload what
    /// it shows.
    /// </summary>
    private readonly Func<Task> _changed;
    /// <summary>
    /// True only while OpenAsync restores selections; the change handlers return early while it is
    /// set.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The first entry, added by OpenAsync, has an empty value and stands for no account.
    /// </summary>
    public ObservableCollection<FilterChoice<string>> Accounts { get; } = [];
    public ObservableCollection<HeldCardView> Held { get; } = [];
    public ObservableCollection<DeletedCardView> Deleted { get; } = [];
    public ObservableCollection<FilterChoice<string>> OccasionCalendars { get; } = [];
    /// <summary>
    /// A null value is the no-alert entry, and LoadCalendarsAsync falls back to it when the saved
    /// value matches no entry.
    /// </summary>
    public IReadOnlyList<FilterChoice<int?>> OccasionAlerts { get; } =
    [
        new(null,                Loc.T("occasions.alert.none")),
        new(-540,                Loc.T("occasions.alert.day")),
        new(900,                 Loc.T("occasions.alert.dayBefore")),
        new(9540,                Loc.T("occasions.alert.week")),
    ];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private FilterChoice<string>? _account;
    [ObservableProperty] private FilterChoice<string>? _occasionCalendar;
    [ObservableProperty] private FilterChoice<int?>? _occasionAlert;
    [ObservableProperty] private string _occasionStatus = "";
    [ObservableProperty] private bool _hasCalendars;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _hasWaiting;
    [ObservableProperty] private bool _hasHeld;
    [ObservableProperty] private bool _hasDeleted;
    [ObservableProperty] private string _waitingText = "";
    [ObservableProperty] private bool _hasRemoving;
    [ObservableProperty] private string _removingText = "";

    private IDeviceCalendarWriter? _calendarWriter;

    public CalendarPublisher Calendars { get; set; } = CalendarPublisher.Shared;

    /// Resolves once the current list has been read and shown.
    public Task Reading { get; private set; } = Task.CompletedTask;

    public ContactPublishViewModel(Func<Task> changed, ContactPublisher? publisher = null)
    {
        _changed = changed;
        _publisher = publisher ?? ContactPublisher.Shared;
        // The dialog may be closed when a change arrives, but one that arrives while it is open
        // should silently refresh the lists.
        _publisher.Published += () => Dispatcher.UIThread.Post(Show);
    }

    public bool CanPublish => _publisher.CanPublish;

    public IDeviceCalendarWriter? CalendarWriter
    {
        // A writer set explicitly wins; otherwise the platform calendar store is used only if it
        // also implements IDeviceCalendarWriter.
        get => _calendarWriter ?? Platform.DeviceCalendars as IDeviceCalendarWriter;
        set => _calendarWriter = value;
    }

    partial void OnAccountChanged(FilterChoice<string>? value)
    {
        // Saves the account id, which is empty for the none entry, then publishes; Reading is
        // replaced so callers can await this publish.
        if (_loading || value is null) return;
        AppSettings.Update(settings => settings.ContactsAccount = value.Value);
        Reading = PublishAsync();
    }

    partial void OnOccasionCalendarChanged(FilterChoice<string>? value)
    {
        if (_loading || value is null) return;
        AppSettings.Update(settings => settings.OccasionsDeviceCalendar = value.Value);
        // Saving first matters: PublishOccasionsAsync reads the calendar id back from settings.
        Reading = PublishOccasionsAsync();
    }

    partial void OnOccasionAlertChanged(FilterChoice<int?>? value)
    {
        if (_loading || value is null) return;
        AppSettings.Update(settings => settings.OccasionsAlert = value.Value);
        // An alert change republishes too, so existing occasions pick up the new alert.
        Reading = PublishOccasionsAsync();
    }

    private async Task PublishOccasionsAsync()
    {
        OccasionStatus = "";
        // An empty id means the none entry, so nothing is published and the status stays cleared.
        if (AppSettings.Load().OccasionsDeviceCalendar.Length == 0) return;
        await Calendars.PublishAsync();
        // Only the "occasions" result is reported: no error shows the counts, "calendarGone" its
        // own text, and any other error the folder-away text.
        if (Calendars.Results.TryGetValue("occasions", out var result))
        {
            OccasionStatus = result.Error switch
            {
                "" => Loc.T("occasions.result", result.Added, result.Changed, result.Removed),
                "calendarGone" => Loc.T("calendars.publishGone"),
                _ => Loc.T("calendars.publishFolderAway"),
            };
        }
    }

    private async Task LoadCalendarsAsync()
    {
        OccasionCalendars.Clear();
        OccasionCalendars.Add(new("", Loc.T("people.publish.none")));
        var writer = CalendarWriter;
        // Real calendars are listed only when a writer exists and the store grants access;
        // otherwise the list holds just the none entry.
        if (writer is not null && Platform.DeviceCalendars is { } store
            && await store.RequestAccessAsync())
        {
            // Sorted by account, then title, ignoring case; the account is appended after a middle
            // dot only when it is not empty.
            foreach (var calendar in writer.WritableCalendars().OrderBy(c => c.Account, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase))
                OccasionCalendars.Add(new(calendar.Id, calendar.Account.Length > 0 ? calendar.Title + " · " + calendar.Account : calendar.Title));
        }
        // This tracks only whether a writer exists, so with access denied the picker still shows,
        // holding just the none entry.
        HasCalendars = CalendarWriter is not null;
        var settings = AppSettings.Load();
        // A saved id no longer listed falls back to the none entry; this assignment runs while
        // _loading is set, so it does not republish.
        OccasionCalendar = OccasionCalendars.FirstOrDefault(c => c.Value == settings.OccasionsDeviceCalendar) ?? OccasionCalendars[0];
        OccasionAlert = OccasionAlerts.FirstOrDefault(a => a.Value == settings.OccasionsAlert) ?? OccasionAlerts[0];
    }

    public async Task OpenAsync()
    {
        // Without a device contact store the sheet does not open.
        if (Platform.DeviceContacts is not { } device) return;
        _loading = true;
        try
        {
            await LoadCalendarsAsync();
            Accounts.Clear();
            Accounts.Add(new("", Loc.T("people.publish.none")));
            Message = "";
            if (await device.RequestAccessAsync())
            {
                // Only accounts reporting groups are offered.
                foreach (var account in device.Accounts().Where(a => a.HasGroups))
                    Accounts.Add(new(account.Id, account.Title));
            }
            else Message = Loc.T("people.device.denied");

            var chosen = AppSettings.Load().ContactsAccount;
            // An unknown saved account id falls back to the none entry without publishing, because
            // _loading is still set.
            Account = Accounts.FirstOrDefault(a => a.Value == chosen) ?? Accounts[0];
        }
        finally { _loading = false; }
        // Called after the finally block, once _loading is cleared.
        Show();
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task PublishAsync()
    {
        // A second request while one runs returns at once without publishing.
        if (IsBusy) return;
        IsBusy = true;
        try { await _publisher.PublishAsync(); }
        finally { IsBusy = false; }
        // Reached only when the publish does not throw.
        Show();
    }

    private async Task DecideAsync(HeldCard held, bool takePhone)
    {
        // A false result still refreshes the lists; only the message changes.
        if (!await _publisher.DecideAsync(held, takePhone))
            Message = Loc.T("people.publish.notWritten");

        // Taking the phone's version rewrote a phone card, and a changed card may be the open one.
        if (takePhone) await _changed();
        Show();
    }

    private async Task DecideDeletedAsync(PublishedCard card, bool deleteHere)
    {
        if (!await _publisher.DecideDeletedAsync(card, deleteHere))
            Message = Loc.T("people.publish.notWritten");
        // Deleting here removes a local card, so the owner must reload.
        if (deleteHere) await _changed();
        Show();
    }

    [RelayCommand]
    private Task Remove() => DecideRemovingAsync(true);

    [RelayCommand]
    private Task KeepCards() => DecideRemovingAsync(false);

    private async Task DecideRemovingAsync(bool delete)
    {
        // Remove passes true and KeepCards false; the publisher applies the choice to every card
        // in Removing.
        if (!await _publisher.DecideRemovingAsync(delete))
            Message = Loc.T("people.publish.notWritten");
        Show();
    }

    public void Show()
    {
        var result = _publisher.Last;
        // Before any publish there is no result and the status is empty; an unrecognised error
        // code also shows nothing.
        Status = result is null ? "" : result.Error switch
        {
            "" => Loc.T("people.publish.result", result.Written, result.Deleted, result.Unmarked)
                  + (result.Failed > 0 ? " " + Loc.T("people.publish.failed", result.Failed) : ""),
            "accountGone" => Loc.T("people.publish.accountGone"),
            "noAccess" => Loc.T("people.device.denied"),
            "folderAway" => Loc.T("calendars.publishFolderAway"),
            _ => "",
        };

        Held.Clear();
        // Each view gets DecideAsync as its callback, so its keep and take buttons come back here.
        foreach (var held in _publisher.Held.OrderBy(h => h.Ours.Title, StringComparer.CurrentCulture))
            Held.Add(new(held, DecideAsync));

        Deleted.Clear();
        foreach (var card in _publisher.Deleted.OrderBy(c => c.Card.Title, StringComparer.CurrentCulture))
            Deleted.Add(new(card, DecideDeletedAsync));

        HasHeld = Held.Count > 0;
        HasDeleted = Deleted.Count > 0;

        var removing = _publisher.Removing;
        HasRemoving = removing.Count > 0;
        // Titles are sorted in the current culture and joined with commas.
        RemovingText = HasRemoving
            ? Loc.T("people.publish.removing", removing.Count, string.Join(", ", removing.Select(r => r.Title).Order(StringComparer.CurrentCulture)))
            : "";

        // For example, 2 held, 1 deleted and 0 removing give 3 waiting.
        var waiting = Held.Count + Deleted.Count + removing.Count;
        HasWaiting = waiting > 0;
        WaitingText = waiting > 0 ? Loc.T("people.publish.waiting", waiting) : "";
    }

    /// What would be read off the device account for one card.
    public static string Summary(ImportMerge merge)
    {
        // Lists filled fields, then added details, then conflicts. A detail with no label uses its
        // kind's label, and a multi-line value is joined with commas. With nothing to list, the
        // onlyLess text is returned.
        var lines = new List<string>();
        foreach (var (field, value) in merge.Fills)
            lines.Add(Loc.T("people.publish.adds", ContactImportViewModel.FieldLabel(field), value));
        foreach (var detail in merge.Added)
            lines.Add(Loc.T("people.publish.adds",
                detail.Label.Length > 0 ? detail.Label : ContactSheetViewModel.KindLabel(detail.Kind),
                detail.Value.ReplaceLineEndings(", ")));
        foreach (var conflict in merge.Conflicts)
            lines.Add(Loc.T("people.publish.differs", ContactImportViewModel.FieldLabel(conflict.Field), conflict.Ours, conflict.Theirs));
        return lines.Count > 0 ? string.Join("\n", lines) : Loc.T("people.publish.onlyLess");
    }
}
