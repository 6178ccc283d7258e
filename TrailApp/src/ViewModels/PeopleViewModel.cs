/*
 * The view model behind the contacts page. It loads contacts, contact lists, the food board and
 * ledger accounts from one database, filters the contacts into Contacts by kind, sphere, role,
 * tag, list and search text, and fills a detail panel for the selected contact. Four sheet view
 * models (contact, list, publishing, import) each get a callback that reloads the page and raises
 * Changed. Every filter property change re-runs Apply, except while FillChoices rebuilds the
 * pickers under the _loading flag. Bulk commands write through the database writer and then
 * reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Engine.Ledger;
using Trail.Engine.People;
using Trail.Sync;

namespace TrailApp.ViewModels;

public partial class PeopleViewModel : ViewModelBase
{
    /// <summary>
    /// Every loaded contact; Contacts holds only the subset that passes Keeps.
    /// </summary>
    private IReadOnlyList<Contact> _all = Array.Empty<Contact>();
    private IReadOnlyList<ContactList> _lists = Array.Empty<ContactList>();
    /// <summary>
    /// Account number to display label, rebuilt in LoadAsync and read only by the detail panel's
    /// account row.
    /// </summary>
    private Dictionary<int, string> _accounts = new();

    public ObservableCollection<Contact> Contacts { get; } = new();
    public ObservableCollection<ContactField> Fields { get; } = new();
    public ObservableCollection<RelatedOrderRow> Orders { get; } = new();
    public NoteTextViewModel Note { get; } = new();
    /// <summary>
    /// Loaded in LoadAsync and searched for orders that name the selected contact.
    /// </summary>
    private FoodBoard _food = FoodBoard.Empty;

    /// <summary>
    /// A fixed set; ClearFilters and FillChoices fall back to Spheres[0], the All entry.
    /// </summary>
    public IReadOnlyList<FilterChoice<SphereFilter>> Spheres { get; } = new[]
    {
        new FilterChoice<SphereFilter>(SphereFilter.All, Loc.T("people.sphere.All")),
        new FilterChoice<SphereFilter>(SphereFilter.Private, Loc.T("people.sphere.Private")),
        new FilterChoice<SphereFilter>(SphereFilter.Business, Loc.T("people.sphere.Business")),
        new FilterChoice<SphereFilter>(SphereFilter.Unset, Loc.T("people.sphere.Unset")),
    };

    /// <summary>
    /// Each picker list starts with a null-valued "all" choice, so a null Value means Keeps applies
    /// no filter on that field.
    /// </summary>
    public ObservableCollection<FilterChoice<string>> RoleChoices { get; } = new();
    public ObservableCollection<FilterChoice<string>> TagChoices { get; } = new();
    public ObservableCollection<FilterChoice<Guid?>> ListChoices { get; } = new();

    public PeopleViewModel()
    {
        // After a save the page reloads, then selects the contact the sheet last saved if it
        // survived the filters; otherwise the selection chosen by LoadAsync stays.
        Sheet = new ContactSheetViewModel(async () =>
        {
            await LoadAsync();
            if (Contacts.FirstOrDefault(c => c.Uid == Sheet.LastSaved) is { } saved)
                Selected = saved;
            Changed?.Invoke();
        });
        ListSheet = new ContactListSheetViewModel(async () =>
        {
            await LoadAsync();
            // Falls back to the first choice, all lists, when no choice carries the saved uid.
            List = ListChoices.FirstOrDefault(c => c.Value == ListSheet.LastSaved) ?? ListChoices.FirstOrDefault();
            Changed?.Invoke();
        });
        Publish = new ContactPublishViewModel(async () =>
        {
            await LoadAsync();
            Changed?.Invoke();
        }, null);
        Import = new ContactImportViewModel(async () =>
        {
            await LoadAsync();
            Changed?.Invoke();
        });
    }

    public ContactPublishViewModel Publish { get; }
    public ContactListSheetViewModel ListSheet { get; }
    /// <summary>Importing a vCard file — or, on the phone, straight off the device.</summary>
    public ContactImportViewModel Import { get; }
    /// <summary>The page one person's file is filled on.</summary>
    public ContactSheetViewModel Sheet { get; }
    [RelayCommand]
    private Task OpenPublish() => Publish.OpenAsync();

    /// <summary>
    /// Refreshed from AppServices.CanEdit on each LoadAsync; the editing commands do nothing while
    /// it is false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PublishesOnly))] private bool _canEdit = true;
    [ObservableProperty] private bool _invitesFirst;
    /// <summary>
    /// True only when the device has a contact book but editing is not allowed.
    /// </summary>
    public bool PublishesOnly => TrailApp.Services.Platform.DeviceContacts != null && !CanEdit;
    /// <summary>Filling one person's file.</summary>
    [RelayCommand]
    private Task NewPerson() => Sheet.OpenAsync(null, ContactKind.Person, _all, _lists);
    /// <summary>Filling one company's file.</summary>
    [RelayCommand]
    private Task NewCompany() => Sheet.OpenAsync(null, ContactKind.Company, _all, _lists);
    /// <summary>The open file, filled as it is.</summary>
    [RelayCommand]
    private Task Edit() => Selected is { } kept && CanEdit ? Sheet.OpenAsync(kept, kept.Kind, _all, _lists) : Task.CompletedTask;
    [RelayCommand]
    private Task ImportVCard() => CanEdit ? Import.OpenAsync() : Task.CompletedTask;
    /// <summary>Whether there is a contact book at all — a phone without one asks only for a file.</summary>
    public bool HasDeviceContacts => TrailApp.Services.Platform.DeviceContacts != null;
    [RelayCommand]
    private Task ImportDevice() => CanEdit ? Import.OpenFromDeviceAsync() : Task.CompletedTask;

    /// <summary>
    /// Raised with the order's path; whoever subscribes opens it in the meals page.
    /// </summary>
    public event Action<string>? OpenMealOrder;

    [ObservableProperty] private bool _hasOrders;

    /// <summary>Opening one of them in the meals page.</summary>
    [RelayCommand]
    private void OpenOrder(RelatedOrderRow? row)
    {
        // A null row is ignored.
        if (row != null) OpenMealOrder?.Invoke(row.Path);
    }
    /// <summary>
    /// Each change runs OnSelectedChanged, which rebuilds the photo, note, fields and orders.
    /// </summary>
    [ObservableProperty] private Contact? _selected;
    [ObservableProperty] private ContactFilter _filter = ContactFilter.All;
    /// <summary>
    /// Raised after each write and reload so other pages can refresh.
    /// </summary>
    public event Action? Changed;
    [ObservableProperty] private FilterChoice<SphereFilter>? _sphere;
    [ObservableProperty] private FilterChoice<string>? _role;
    [ObservableProperty] private FilterChoice<string>? _tag;
    [ObservableProperty] private FilterChoice<Guid?>? _list;
    /// <summary>
    /// HasTag and HasList are set by OnTagChanged and OnListChanged: true when a concrete tag or
    /// list is picked rather than the "all" entry.
    /// </summary>
    [ObservableProperty] private bool _hasList;
    [ObservableProperty] private bool _hasTag;
    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Empty when nothing is filtered out.
    /// </summary>
    [ObservableProperty] private string _countText = "";

    /// <summary>Marking every contact shown as a private one, or as a business one.
    /// Each one written in its own store, and the page reloaded.</summary>
    [RelayCommand]
    private Task MarkShownPrivate() => MarkShownAsync("private");
    [RelayCommand]
    private Task MarkShownBusiness() => MarkShownAsync("business");

    /// <summary>
    /// Only contacts currently shown and lacking the sphere are edited; the new set is the old one
    /// plus the sphere, sorted ordinally. Example: spheres ["private"], marking business writes
    /// ["business","private"]. Returns without reloading when editing is off or no writer is
    /// available.
    /// </summary>
    private async Task MarkShownAsync(string sphere)
    {
        if (!CanEdit) return;
        // The database is disposed before LoadAsync, which opens its own.
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer) return;
            // The shown contacts are copied into a list before any write is made.
            foreach (var contact in Contacts.Where(c => !c.Spheres.Contains(sphere)).ToList())
                await writer.EditAsync("contact", contact.Uid, new Dictionary<string, JsonElement>
                {
                    ["spheres"] = Writes.Json(contact.Spheres.Append(sphere).Order(StringComparer.Ordinal)),
                });
        }
        // Reloading brings the written spheres into _all and re-applies the filters.
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>Filling one publication's file beside the list of people.</summary>
    [RelayCommand]
    private void NewList()
    {
        if (CanEdit) ListSheet.Open(null, _lists, _all);
    }

    /// <summary>The picked publication's file — filled as it is.</summary>
    [RelayCommand]
    private void EditList()
    {
        if (CanEdit && _lists.FirstOrDefault(l => l.Uid == List?.Value) is { } kept)
            ListSheet.Open(kept, _lists, _all);
    }

    /// <summary>One click files the word away as a publication and names every contact that bears it —
    /// the list it proposes becoming the ones that carried it. The tag stays on each, so what already
    /// points at it keeps working.</summary>
    [RelayCommand]
    private async Task TagToList()
    {
        // Needs a concrete tag; the "all tags" entry has a null Value and stops here.
        if (!CanEdit || Tag?.Value is not { } tag) return;
        Guid uid;
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer) return;
            // Reuses a list whose title matches the tag case-insensitively in the current culture,
            // otherwise adds a contactList titled with the tag and takes its new uid. Example: tag
            // "volunteers" with an existing list "Volunteers" reuses that list.
            uid = _lists.FirstOrDefault(l => string.Equals(l.Title, tag, StringComparison.CurrentCultureIgnoreCase))?.Uid
                  ?? await writer.AddAsync("contactList",
                      new Dictionary<string, JsonElement>() { ["title"] = Writes.Json(tag) });
            // Every loaded contact bearing the tag is covered, not only the shown ones; contacts
            // already in the list are skipped. List uids are written as strings.
            foreach (var contact in _all.Where(c => c.Tags.Contains(tag, StringComparer.CurrentCultureIgnoreCase)
                                                    && !c.Lists.Contains(uid)))
                await writer.EditAsync("contact", contact.Uid,
                    new Dictionary<string, JsonElement>()
                    {
                        ["lists"] = Writes.Json(contact.Lists.Append(uid).Select(g => g.ToString()))
                    });
        }
        await LoadAsync();
        // Drops the tag filter and picks the list so the page shows its members; if the uid is not
        // among the choices the current list pick stays.
        Tag = TagChoices.FirstOrDefault();
        List = ListChoices.FirstOrDefault(c => c.Value == uid) ?? List;
        Changed?.Invoke();
    }

    /// <summary>
    /// Each setter triggers Apply, so the list is re-filtered several times and ends with every
    /// contact shown.
    /// </summary>
    private void ClearFilters()
    {
        Filter = ContactFilter.All;
        Sphere = Spheres[0];
        Role = RoleChoices.FirstOrDefault();
        Tag = TagChoices.FirstOrDefault();
        List = ListChoices.FirstOrDefault();
        Search = "";
    }

    /// <summary>Rebuild the pickers' choices from the loaded people and lists, re-picking by value.</summary>
    private void FillChoices()
    {
        // Drops blank words, trims, removes duplicates case-insensitively keeping the first
        // spelling seen, sorts, then re-picks the previous value case-insensitively or falls back
        // to the "all" entry.
        void Words(ObservableCollection<FilterChoice<string>> into, string all,
            IEnumerable<string> words, string? keep, Action<FilterChoice<string>> set)
        {
            into.Clear();
            into.Add(new FilterChoice<string>(null, all));
            foreach (var word in words.Where(w => !string.IsNullOrWhiteSpace(w))
                         .Select(w => w.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase)
                         .Order(StringComparer.CurrentCultureIgnoreCase))
                into.Add(new FilterChoice<string>(word, word));
            set(into.FirstOrDefault(c => string.Equals(c.Value, keep, StringComparison.CurrentCultureIgnoreCase))
                ?? into[0]);
        }
        // The old pick's value is read before the choices are cleared, so it can be re-picked from
        // the rebuilt list.
        Words(RoleChoices, Loc.T("people.allRoles"), _all.SelectMany(c => c.Roles), Role?.Value, c => Role = c);
        Words(TagChoices, Loc.T("people.allTags"), _all.SelectMany(c => c.Tags), Tag?.Value, c => Tag = c);
        // Spheres are fixed, so only a missing pick is defaulted.
        Sphere ??= Spheres[0];
        var kept = List?.Value;
        ListChoices.Clear();
        ListChoices.Add(new FilterChoice<Guid?>(null, Loc.T("people.allLists")));
        foreach (var list in _lists)
            ListChoices.Add(new FilterChoice<Guid?>(list.Uid, list.Title));
        // A previously picked list that no longer exists falls back to all lists.
        List = ListChoices.FirstOrDefault(c => c.Value == kept) ?? ListChoices[0];
    }

    public async Task LoadAsync()
    {
        // The selection is remembered by Path so it can be restored after the reload replaces
        // every contact object.
        var keep = Selected?.Path;
        await using var db = AppServices.OpenDb();
        _all = await Stores.ContactsAsync(db);
        _lists = await ContactLists.ContactListsAsync(db);
        _food = (await SpaceReads.FoodAsync(db)).Board;
        var ledger = await Stores.LedgerAsync(db);
        // Keyed by account number, labelled the way AccountChoice renders it.
        _accounts = ledger.Accounts.ToDictionary(a => a.Number,
            a => new AccountChoice(a).Label);
        CanEdit = AppServices.CanEdit;
        // The flag suppresses Apply while FillChoices sets each picker against half-rebuilt
        // choices; Apply then runs once.
        _loading = true;
        FillChoices();
        _loading = false;
        Apply();
        // Restores the remembered contact if it is still shown, else the first shown contact, or
        // null when none are.
        Selected = Contacts.FirstOrDefault(c => c.Path == keep) ?? Contacts.FirstOrDefault();
        Publish.Show();
    }

    public IReadOnlyList<Contact> All => _all;

    /// <summary>
    /// Returns false for an unknown uid. Clearing the filters shows every contact, with _all as a
    /// further fallback.
    /// </summary>
    public bool Select(Guid uid)
    {
        if (!_all.Any(c => c.Uid == uid)) return false;
        ClearFilters();
        Selected = Contacts.FirstOrDefault(c => c.Uid == uid) ?? _all.First(c => c.Uid == uid);
        return true;
    }

    /// <summary>
    /// Keeps the current selection when no shown contact has the path.
    /// </summary>
    public void Select(string path)
    {
        ClearFilters();
        Selected = Contacts.FirstOrDefault(c => c.Path == path) ?? Selected;
    }

    [RelayCommand]
    private void ShowAll() => Filter = ContactFilter.All;

    [RelayCommand]
    private void ShowPeople() => Filter = ContactFilter.People;

    [RelayCommand]
    private void ShowCompanies() => Filter = ContactFilter.Companies;

    private bool _loading;
    partial void OnFilterChanged(ContactFilter value) => Apply();
    partial void OnSphereChanged(FilterChoice<SphereFilter>? value) => Apply();
    partial void OnRoleChanged(FilterChoice<string>? value) => Apply();
    partial void OnTagChanged(FilterChoice<string>? value)
    {
        HasTag = value?.Value != null;
        Apply();
    }
    partial void OnListChanged(FilterChoice<Guid?>? value)
    {
        HasList = value?.Value != null;
        Apply();
    }
    partial void OnSearchChanged(string value) => Apply();

    private void Apply()
    {
        if (_loading) return;
        // True only on the store platform, with editing allowed and no contacts at all.
        InvitesFirst = TrailApp.Services.Platform.Store && CanEdit && _all.Count == 0;
        // The selection is restored after the rebuild only if that contact passes the filters
        // again.
        var kept = Selected;
        Contacts.Clear();
        foreach (var contact in _all.Where(Keeps))
            Contacts.Add(contact);
        if (kept != null && Contacts.Contains(kept))
            Selected = kept;
        // Example: 3 of 10 contacts shown gives people.count with 3 and 10.
        CountText = Contacts.Count == _all.Count
            ? ""
            : Loc.T("people.count", Contacts.Count, _all.Count);
    }

    private bool Keeps(Contact contact)
    {
        // People keeps only Person contacts; Companies keeps every contact that is not a Person.
        // Example: Companies with a Person gives false != true, so the contact is dropped.
        if (Filter != ContactFilter.All && (Filter == ContactFilter.People) != (contact.Kind == ContactKind.Person)) return false;
        var sphere = Sphere?.Value ?? SphereFilter.All;
        if (sphere == SphereFilter.Private && !contact.IsPrivate) return false;
        if (sphere == SphereFilter.Business && !contact.IsBusiness) return false;
        // Unset keeps only contacts with no sphere at all.
        if (sphere == SphereFilter.Unset && contact.Spheres.Count > 0) return false;
        if (Role?.Value is { } role && !contact.Roles.Contains(role, StringComparer.CurrentCultureIgnoreCase)) return false;
        if (Tag?.Value is { } tag && !contact.Tags.Contains(tag, StringComparer.CurrentCultureIgnoreCase)) return false;
        if (List?.Value is { } list && !contact.Lists.Contains(list)) return false;
        // The trimmed text must appear, ignoring case, in any of the listed fields or any detail
        // value; null fields never match.
        var text = Search.Trim();
        if (text.Length > 0)
        {
            return new[] { contact.Title, contact.Description, contact.Email, contact.Address, contact.GivenName, contact.FamilyName, contact.JobTitle }
                .Concat(contact.Details.Select(d => d.Value))
                .Any(value => value?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true);
        }
        return true;
    }

    /// <summary>The kept photo of the selected person — or the company's, its kept logo.</summary>
    [ObservableProperty] private PictureView? _photo;

    /// <summary>A kept date shown as a date — or as day and month when it has no year.</summary>
    private static string Day(string kept)
    {
        // An unparseable value is returned as written; with a year it shows as a full date,
        // without a year as day and month.
        var parsed = Birthdays.Parse(kept, out bool valid);
        return parsed is null ? kept
            : Birthdays.HasYear(parsed) ? Formats.Date(parsed)
            : Formats.DayMonth(Birthdays.AsDay(parsed));
    }
    partial void OnSelectedChanged(Contact? value)
    {
        // An empty photo counts as no photo.
        Photo = value?.Photo is { Length: > 0 } brought ? new PictureView(brought) : null;
        Fields.Clear();
        Orders.Clear();
        HasOrders = false;
        if (value == null)
        {
            Note.Clear();
            return;
        }
        Note.LoadAsync(NoteText.AboutContact(value.Uid), value.Path, value.Title);
        // Orders come from the food board, matched on the contact's title.
        foreach (var order in FoodOrders.Naming(_food, value.Title))
            {
                // The contact's own selection is matched by title ignoring case; when there is
                // none, the meals of all selections are listed.
                var mine = order.Selections.FirstOrDefault(s => string.Equals(s.PersonTitle, value.Title,
                    StringComparison.OrdinalIgnoreCase));
                var cover = (mine?.Lines ?? order.Selections.SelectMany(s => s.Lines))
                    .Select(l => l.MealTitle).Distinct(StringComparer.OrdinalIgnoreCase);
                // The heading joins the company with "#number" when a number is present; date and
                // total stay empty when missing.
                Orders.Add(new RelatedOrderRow(order.Path,
                    string.Join(" ", new[] { order.CompanyTitle, order.Number is { Length: > 0 } n ? "#" + n : null }
                        .OfType<string>()),
                    order.OrderDate is { } d ? Formats.Date(d) : "",
                    FoodBoard.Total(order) is { } t ? Formats.Money(t, order.PriceCurrency) : "",
                    string.Join(", ", cover)));
            }
            HasOrders = Orders.Count > 0;
            // Blank text adds no row, so empty joins such as an empty staff list are skipped.
            void Add(string label, string? text)
            {
                if (!string.IsNullOrWhiteSpace(text)) Fields.Add(new ContactField(label, text));
            }
            Add(Loc.T("people.description"), value.Description);
            Add(Loc.T("people.jobTitle"), value.JobTitle);
            // Shown only when the referenced uid belongs to a Company-kind contact.
            Add(Loc.T("people.company"), _all.FirstOrDefault(c => c.Uid == value.Company
                                                                  && c.Kind == ContactKind.Company)?.Title);
            if (value.Kind == ContactKind.Company)
                Add(Loc.T("people.staff"), string.Join(", ", _all.Where(c => c.Company == value.Uid).Select(c => c.Title)));
            Add(Loc.T("people.birthday"), value.Birthday is { } born ? Day(born) : null);
            Add(Loc.T("people.lists"), string.Join(", ", _lists.Where(l => value.Lists.Contains(l.Uid)).Select(l => l.Title)));
            Add(Loc.T("people.sphere"), string.Join(", ",
                new[] { value.IsPrivate ? Loc.T("people.sphere.Private") : null,
                        value.IsBusiness ? Loc.T("people.sphere.Business") : null }.OfType<string>()));
            Add(Loc.T("people.roles"), string.Join(", ", value.Roles));
            Add(Loc.T("people.tags"), string.Join(", ", value.Tags));
            Add(Loc.T("people.email"), value.Email);
            Add(Loc.T("people.mobile"), value.Mobile);
            Add(Loc.T("people.phone"), value.Phone);
            Add(Loc.T("people.website"), value.Website);
            Add(Loc.T("people.address"), value.Address);
            // The label is the kind label, plus the detail's own label in parentheses when it has
            // one; date details go through Day.
            foreach (var detail in value.Details)
                Add(detail.Label.Length > 0 ? $"{ContactSheetViewModel.KindLabel(detail.Kind)} ({detail.Label})" : ContactSheetViewModel.KindLabel(detail.Kind),
                    detail.Kind == "date" ? Day(detail.Value) : detail.Value);
            // Shows the ledger label, or the bare number in invariant culture when the ledger has
            // no such account.
            Add(Loc.T("people.account"), value.Account is { } account ? _accounts.GetValueOrDefault(account, account.ToString(CultureInfo.InvariantCulture)) : null);
            Add(Loc.T("people.category"), Categories.Label(value.Category));
            // Up to two decimals in the app culture, for example 12.5 becomes "12.5 %".
            Add(Loc.T("people.orderDiscount"),
                value.OrderDiscount is { } discount ? discount.ToString("0.##", Loc.Culture) + " %" : null);
    }
}
