using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Shopping lists, one per shop. The page shows the lists and, beside them, the
/// lines of the list in hand, each with its title, package, note and price. A line with no
/// known price stays unpriced in the estimate. Lines are ticked off as they are bought, and
/// the ticked lines can be turned into a purchase draft for the purchase page. Each list can
/// also be kept in one of the device's reminder lists.</summary>
public partial class ShoppingListsViewModel : ViewModelBase
{
    StoredShoppingLists _stored = StoredShoppingLists.Empty;
    StoredProducts _products = StoredProducts.Empty;
    Guid? _selected;
    string _home = "CHF";
    IDeviceReminders? reminders;
    bool _showing;

    /// <summary>Whether any list is kept in a device reminder list.</summary>
    static bool IsReminding => AppSettings.Load().ShoppingReminderLists.Count > 0;

    public ObservableCollection<ShoppingListChoice> Lists { get; } = new();
    public ObservableCollection<ShoppingLineRow> Lines { get; } = new();
    public ObservableCollection<ProductPickItem> Picks { get; } = new();

    /// <summary>The distinct sellers on lists, for the dialog's box of them.</summary>
    public ObservableCollection<string> Sellers { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasList), nameof(HasNoLists))]
    ShoppingListChoice? selected;

    [ObservableProperty] string estimate = "";

    /// <summary>What the page says when there is no list, or the list in hand has no line.</summary>
    [ObservableProperty] string empty = "";

    /// <summary>Something there is done, and one control will clear it.</summary>
    [ObservableProperty] bool hasDone;

    [ObservableProperty] string message = "";

    // The line being written: its words, and the entry they choose when there is one.
    [ObservableProperty] string newItemText = "";
    [ObservableProperty] ProductPickItem? newItemPick;

    [ObservableProperty] bool isEditing;
    [ObservableProperty] bool isNewList;
    [ObservableProperty] string editCompany = "";
    [ObservableProperty] string editTitle = "";
    [ObservableProperty] bool isConfirmingDelete;

    /// <summary>Whether a list can be changed, and so whether these buttons say anything at all.
    /// Set once, when the page loads.</summary>
    [ObservableProperty] bool canEdit;

    /// <summary>Opens the purchase page on a draft; false when it could not.</summary>
    public Func<ReceiptDraft, bool>? OpenPurchase { get; set; }

    /// <summary>Fills the page: the catalogue, the sellers known so far, the home currency
    /// and whether lists can be changed.</summary>
    public async Task LoadAsync(StoredProducts products, IEnumerable<string> sellers, string home, bool canEdit)
    {
        _products = products;
        _home = home;
        CanEdit = canEdit;

        Sellers.Clear();
        // Sellers that differ only in case are kept once, and the first one met is the one kept.
        foreach (var seller in sellers.Distinct(StringComparer.CurrentCultureIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase))
            Sellers.Add(seller);

        await ReadAsync();
    }

    /// <summary>Raised after each change written here.</summary>
    public event Action? Changed;

    /// <summary>Reads the lists again.</summary>
    public async Task ReloadAsync() => await ReadAsync();

    async Task ReadAsync()
    {
        await using (var db = AppServices.OpenDb())
            _stored = await ShoppingListStore.ShoppingListsAsync(db);

        Fill();
    }

    void Fill()
    {
        Lists.Clear();
        foreach (var list in _stored.Lists)
        {
            // The badge counts only unticked lines, and shows nothing when there are none.
            var undone = _stored.Items.Count(i => i.List == list.Id && !i.Done);
            Lists.Add(new ShoppingListChoice(list,
                ShoppingListStore.Name(list) is { Length: > 0 } name ? name : Loc.T("shopping.unnamed"),
                undone == 0 ? "" : undone.ToString(Loc.Culture)));
        }
        OnPropertyChanged(nameof(HasNoLists));

        // The list this was on again, when that is still there to be on; the first one
        // otherwise.
        Selected = Lists.FirstOrDefault(l => _selected is { } s && l.List.Id == s) ?? Lists.FirstOrDefault();
        // Setting Selected to the same instance does not raise OnSelectedChanged, so the flags and
        // lines are set here as well.
        foreach (var list in Lists) list.IsSelected = ReferenceEquals(list, Selected);
        FillLines();
        ShowReminderChoice(); // the choice belongs to this list
    }

    void FillLines()
    {
        Lines.Clear();
        Picks.Clear();
        Message = "";

        if (Selected?.List is not { } list)
        {
            Estimate = "";
            HasDone = false;
            Empty = Loc.T("shopping.noLists");
            return;
        }

        var lines = ShoppingLists.Lines(list, _stored.Items, _products.Products, _products.Offers);
        foreach (var line in lines)
        {
            var text = string.Join(" · ", new[] { line.Package is { } package ? ProductWords.Package(package) : "", line.Item.Note }
                .Where(s => s.Length > 0));
            // A price with no currency of its own is shown in the home currency.
            Lines.Add(new ShoppingLineRow(line, line.Title, text, line.Price is { } p ? Formats.Money(p, line.Currency ?? _home) : ""));
        }

        HasDone = lines.Any(l => l.Item.Done);
        Empty = lines.Count == 0 ? Loc.T("shopping.empty") : "";

        var estimated = ShoppingLists.Estimate(lines, _home);
        // There is one figure per currency, for example "CHF 12.50, EUR 3.00".
        var figure = string.Join(", ", estimated.Totals.Select(t => Formats.Money(t.Estimate, t.Currency)));
        // When every line is ticked, which includes a list with no lines, no estimate is shown.
        // "Partly" means some lines had no price, and that count is shown beside the totals.
        Estimate = lines.All(l => l.Item.Done)
            ? ""
            : estimated.Totals.Count == 0
                ? Loc.T("shopping.noPrices")
                : estimated.Unpriced == 0
                    ? Loc.T("shopping.estimate", [figure])
                    : Loc.T("shopping.estimatePartly", [figure, estimated.Unpriced.ToString(Loc.Culture)]);

        // Whatever the company carries by now, for the line one begins with, suggested
        // as shown anyway and snapped to a known row when one is picked.
        foreach (var pick in Products.Picks(list.Company, _products.Products, _products.Offers))
            Picks.Add(ProductPickItem.Of(pick, _home));
    }

    /// <summary>Opens the page on one list; it is kept as the one to select when the set
    /// is read again.</summary>
    public void Select(Guid list)
    {
        _selected = list;
        if (Lists.FirstOrDefault(l => l.List.Id == list) is { } choice) Selected = choice;
    }

    partial void OnSelectedChanged(ShoppingListChoice? value)
    {
        // The id is remembered so the same list can be reselected after a reload.
        _selected = value?.List.Id;
        foreach (var list in Lists) list.IsSelected = ReferenceEquals(list, value);
        // A pending delete confirmation belongs to the list it was asked on, so it is dropped when
        // the selection moves.
        IsConfirmingDelete = false;
        FillLines();
        ShowReminderChoice();
    }

    [RelayCommand]
    void ShowList(ShoppingListChoice? choice)
    {
        if (choice is not null) Selected = choice;
    }

    public bool HasList => Selected is not null;
    public bool HasNoLists => Lists.Count == 0;

    [RelayCommand]
    void NewList()
    {
        if (!CanEdit) return;
        IsNewList = true;
        EditCompany = "";
        EditTitle = "";
        IsEditing = true;
    }

    [RelayCommand]
    void EditList()
    {
        if (!CanEdit || Selected?.List is not { } list) return;
        IsNewList = false;
        EditCompany = list.Company;
        EditTitle = list.Title;
        IsEditing = true;
    }

    [RelayCommand]
    void CancelEdit() => IsEditing = false;

    /// <summary>A seller typed in another casing becomes the one already known.</summary>
    [RelayCommand]
    async Task SaveListAsync()
    {
        var company = EditCompany.Trim();
        var title = EditTitle.Trim();
        if (company.Length == 0 && title.Length == 0) { Message = Loc.T("shopping.needsName"); return; }
        // For example, "migros" becomes "Migros" when that spelling is already known, so the
        // sellers box does not collect case duplicates.
        company = Sellers.FirstOrDefault(s => string.Equals(s, company, StringComparison.CurrentCultureIgnoreCase)) ?? company;

        // Editing keeps the list's note. A new list starts with an empty one.
        var list = new ShoppingList { Title = title, Company = company, Note = IsNewList ? "" : Selected?.List.Note ?? "" };
        await WriteAsync(async writer =>
        {
            if (IsNewList)
                _selected = await writer.AddAsync("shoppingList", ShoppingListStore.ListValues(list));
            else if (Selected?.List is { } theList)
                await writer.EditAsync("shoppingList", theList.Id, ShoppingListStore.ListValues(list));
        });
        IsEditing = false;
    }

    [RelayCommand]
    async Task AddItemAsync()
    {
        if (!CanEdit || Selected?.List is not { } list) return;

        var text = NewItemText.Trim();
        // A picked entry comes first. Text that matches a pick's text, ignoring case, counts as
        // picking it, so typing a known product's name still links to the catalogue.
        var pick = NewItemPick?.Pick
            ?? Picks.Where(p => string.Equals(p.Text, text, StringComparison.CurrentCultureIgnoreCase))
                .Select(p => p.Pick).FirstOrDefault();
        // An empty field with nothing picked adds nothing.
        if (pick is null && text.Length == 0) return;

        // Over the same product and package, the open line grows; a plain item is always
        // a line of its own.
        var same = pick is null ? null : _stored.Items.FirstOrDefault(i =>
            i.List == list.Id && !i.Done && i.Product is { } p && p == pick.Product.Id && i.Package == pick.Package.Id);
        await WriteAsync(writer => same is not null
            ? writer.EditAsync("shoppingItem", same.Id, ShoppingListStore.ItemValues(same with { Quantity = same.Quantity + 1 }))
            : writer.AddAsync("shoppingItem", ShoppingListStore.ItemValues(
                new ShoppingItem { List = list.Id, Product = pick?.Product.Id, Package = pick?.Package.Id, Text = pick is null ? text : "" })));

        NewItemPick = null;
        NewItemText = "";
    }

    [RelayCommand]
    Task ToggleAsync(ShoppingLineRow? row)
        => row is null || !CanEdit ? Task.CompletedTask : WriteAsync(writer => writer.EditAsync("shoppingItem", row.Item.Id, ShoppingListStore.ItemValues(row.Item with { Done = !row.Item.Done })));

    [RelayCommand]
    Task MoreAsync(ShoppingLineRow? row)
        => row is null || !CanEdit ? Task.CompletedTask : WriteAsync(writer => writer.EditAsync("shoppingItem", row.Item.Id, ShoppingListStore.ItemValues(row.Item with { Quantity = row.Item.Quantity + 1 })));

    [RelayCommand]
    Task FewerAsync(ShoppingLineRow? row)
        => row is null || !CanEdit ? Task.CompletedTask : WriteAsync(writer => row.Item.Quantity > 1
            ? writer.EditAsync("shoppingItem", row.Item.Id, ShoppingListStore.ItemValues(row.Item with { Quantity = row.Item.Quantity - 1 }))
            : writer.DeleteAsync("shoppingItem", row.Item.Id));

    [RelayCommand]
    Task RemoveAsync(ShoppingLineRow? row)
        => row is null || !CanEdit ? Task.CompletedTask : WriteAsync(writer => writer.DeleteAsync("shoppingItem", row.Item.Id));

    [RelayCommand]
    async Task RemoveDoneAsync()
    {
        if (!CanEdit || Selected?.List is not { } list) return;
        // The ticked items come from the snapshot read last, so an item ticked elsewhere since
        // then is not part of this delete.
        var done = _stored.Items.Where(i => i.List == list.Id && i.Done).ToList();
        await WriteAsync(async writer => { foreach (var item in done) await writer.DeleteAsync("shoppingItem", item.Id); });
    }

    [RelayCommand]
    void MakePurchase()
    {
        if (!CanEdit || Selected?.List is not { } list) return;
        var lines = ShoppingLists.Lines(list, _stored.Items, _products.Products, _products.Offers);
        var draft = ShoppingLists.ToPurchase(list, lines, _products.Offers, AppServices.Today, _home);
        // A null draft means no line is ticked.
        if (draft is null) { Message = Loc.T("shopping.nothingTicked"); return; }
        // The message clears only when the purchase page accepted the draft.
        Message = OpenPurchase?.Invoke(draft) == true ? "" : Loc.T("shopping.cannotPurchase");
    }

    [RelayCommand]
    void AskDelete() { if (CanEdit && Selected is not null) IsConfirmingDelete = true; }

    [RelayCommand]
    void KeepList() => IsConfirmingDelete = false;

    /// <summary>A list that is gone: so are its lines, its lines going first.</summary>
    [RelayCommand]
    async Task DeleteListAsync()
    {
        if (!CanEdit || Selected?.List is not { } list) return;
        var items = _stored.Items.Where(i => i.List == list.Id).ToList();
        // This is cleared before the write so the ReadAsync inside WriteAsync selects the first
        // list left, and not the deleted one.
        _selected = null;
        await WriteAsync(async writer =>
        {
            // The items are deleted before the list, so no item is ever left pointing at a list
            // that is gone.
            foreach (var item in items) await writer.DeleteAsync("shoppingItem", item.Id);
            await writer.DeleteAsync("shoppingList", list.Id);
        });
        IsConfirmingDelete = false;
    }

    async Task WriteAsync(Func<IRecordWriter, Task> write)
    {
        await using (var db = AppServices.OpenDb())
        {
            // With no writer for this database, nothing is written, and nothing is reloaded or
            // raised.
            if (AppServices.WriterFor(db) is not { } writer) return;
            await write(writer);
        }
        // After every write the whole set is read again, so the lines, counts and estimate shown
        // always come from what was stored.
        await ReadAsync();
        Changed?.Invoke();
        // Publishing happens only while some list is kept in a device list.
        if (IsReminding) Publisher.Soon(); // a list ticked down, or an item gone: keep the device's copy current
    }

    public IDeviceReminders? Reminders { get => reminders ?? Platform.DeviceReminders; set => reminders = value; }

    /// <summary>The calendar the publishing goes through, like everywhere else.</summary>
    public CalendarPublisher Publisher { get => publisher ?? CalendarPublisher.Shared; set => publisher = value; }
    CalendarPublisher? publisher;

    /// <summary>True while there is a device to put a choice on it.</summary>
    public bool CanRemind => Reminders is not null && Selected is not null;

    /// <summary>The device reminder lists to keep the list in hand in.</summary>
    public ObservableCollection<ReminderListChoice> ReminderChoices { get; } = new();
    [ObservableProperty] ReminderListChoice? reminderChoice;

    /// <summary>Asking for access stands where the choices will be, until there are some.</summary>
    public bool CanAllowReminders => CanRemind && ReminderChoices.Count == 0;

    /// <summary>A line that says what the ask came to.</summary>
    [ObservableProperty] string remindStatus = "";

    /// <summary>True while there are device lists to choose among — <i>Don't remind</i> is
    /// there whenever <see cref="CanRemind"/> is, by itself.</summary>
    public bool HasReminderChoices => CanRemind && ReminderChoices.Count > 0;

    /// <summary>Asks for access as the user pressed, then offers what the choices
    /// come to, filling the choice in only when there is one to make.</summary>
    [RelayCommand]
    async Task AllowRemindersAsync()
    {
        if (Reminders is not { } reminders) return;
        RemindStatus = "";
        // When access is refused, the choices are left untouched and the reason is shown instead.
        if (!await reminders.RequestAccessAsync()) { RemindStatus = Loc.T("calendars.why.noReminderAccess"); return; }
        FillReminderChoices();
        if (ReminderChoices.Count == 0) RemindStatus = Loc.T("calendars.why.noReminderLists");
        ShowReminderChoice();
    }

    void FillReminderChoices()
    {
        ReminderChoices.Clear();
        if (Reminders is not { } reminders || reminders.Lists() is not { Count: > 0 } lists) return;
        // The empty id comes first and stands for "don't remind". It is added only when the device
        // has at least one list, so an empty ReminderChoices means access was never granted or
        // there is nothing to choose.
        ReminderChoices.Add(new ReminderListChoice("", Loc.T("shopping.remindNone")));
        foreach (var list in lists.OrderBy(l => l.Account, StringComparer.CurrentCultureIgnoreCase).ThenBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase))
            ReminderChoices.Add(new ReminderListChoice(list.Id, CalendarsViewModel.Named(list)));
    }

    /// <summary>The list in hand's own choice.</summary>
    void ShowReminderChoice()
    {
        if (Reminders is null) return;
        // When access was granted in an earlier session, the choices can fill without asking. When
        // it was not, they stay empty and the allow button shows.
        if (ReminderChoices.Count == 0) FillReminderChoices(); // not asked for, but still no reason not to ask
        // For as long as this flag is set, OnReminderChoiceChanged leaves the settings alone, so
        // showing a list's stored choice never counts as a new choice.
        _showing = true;
        try
        {
            var target = Selected?.List is { } list && AppSettings.Load().ShoppingReminderLists.TryGetValue(list.Id.ToString("N"), out var id) ? id : "";
            // A list with no stored target gets the empty id, which is the "don't remind" entry.
            // If the stored device list is gone, the first entry is used, and that is the same
            // "don't remind" entry.
            ReminderChoice = ReminderChoices.FirstOrDefault(c => c.Id == target) ?? ReminderChoices.FirstOrDefault();
        }
        finally
        {
            _showing = false;
        }
        RemindStatus = "";
        // These three depend on Reminders, Selected and ReminderChoices, none of which is an
        // observable property here, so their changes are raised by hand.
        OnPropertyChanged(nameof(CanRemind));
        OnPropertyChanged(nameof(CanAllowReminders));
        OnPropertyChanged(nameof(HasReminderChoices));
    }

    /// <summary>This list's choice, kept in the settings, then published; the device list
    /// it leaves is remembered so the next publish clears it there.</summary>
    async partial void OnReminderChoiceChanged(ReminderListChoice? value)
    {
        // Setting the choice from ShowReminderChoice raises this change too, so the _showing guard
        // stops that from writing settings or publishing when no one chose anything.
        if (_showing) return;
        if (value is null || Selected?.List is not { } list) return;
        var key = list.Id.ToString("N");
        AppSettings.Update(settings =>
        {
            // If the list already sat in another device list, that list's id is kept in
            // ShoppingListsLeft, so a later publish can take the lines out of it even if the app
            // closes before then.
            if (settings.ShoppingReminderLists.TryGetValue(key, out var current) && current != value.Id && current.Length > 0)
                settings.ShoppingListsLeft.Add(current); // a publish yet to do, across whatever sits between
            if (value.Id.Length == 0) settings.ShoppingReminderLists.Remove(key);
            else settings.ShoppingReminderLists[key] = value.Id;
        });

        await Publisher.PublishAsync();
        // The outcome for the "shopping" part of the publish decides the status line. A gone
        // calendar or an unavailable folder is reported before a failure count, and success names
        // the chosen list only when the choice is not "don't remind".
        RemindStatus = Publisher.Results.TryGetValue("shopping", out var result)
            ? result.Error == "calendarGone" ? Loc.T("calendars.tasksGone")
                : result.Error == "folderAway" ? Loc.T("calendars.publishFolderAway")
                : result.Failed > 0 ? Loc.T("calendars.publishFailed", [result.Failed])
                : value.Id.Length > 0 ? Loc.T("shopping.reminding", [value.Label]) : ""
            : "";
    }
}
