/*
 * Runs the editor card for one contact. OpenAsync copies a contact, or blanks for a new one, into
 * bindable properties and keeps snapshots of the field sets, photo and order discount as they were
 * on opening. Save checks the input, then issues writes in a fixed order: the main fields (add or
 * save), the person fields, details and lists, then the photo and order discount only when they
 * changed. A changed title of an existing contact then goes to ContactRenaming. Save and Delete
 * close the card and await the page's callback after their writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.People;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The editor card of the contacts page.</summary>
public partial class ContactSheetViewModel : EditSheet
{
    /// <summary>
    /// Called after a save or delete has finished writing and the card is closed, so the page can
    /// reload.
    /// </summary>
    Func<Task> _saved;
    public ContactSheetViewModel(Func<Task> saved) => _saved = saved;

    /// <summary>
    /// Null while the contact is new; Save fills it from AddAsync so the later edits in the same
    /// save reach the new contact.
    /// </summary>
    private Guid? _uid;
    /// <summary>
    /// Snapshot of Fields() taken at opening, or null for a new contact.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _before;
    /// <summary>
    /// Snapshot of LaterFields() at opening; for a new contact it is Empty(), so the second edit
    /// has a baseline even though nothing existed.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _beforeLater;
    [ObservableProperty] public partial bool IsNew { get; set; } = true;
    [ObservableProperty] public partial bool IsCompany { get; set; }
    [ObservableProperty] public partial string TitleText { get; set; } = "";
    [ObservableProperty] public partial string Description { get; set; } = "";
    [ObservableProperty] public partial string Tags { get; set; } = "";
    [ObservableProperty] public partial string Roles { get; set; } = "";
    [ObservableProperty] public partial bool IsPrivate { get; set; }
    [ObservableProperty] public partial bool IsBusiness { get; set; }
    [ObservableProperty] public partial string Email { get; set; } = "";
    [ObservableProperty] public partial string Mobile { get; set; } = "";
    [ObservableProperty] public partial string Phone { get; set; } = "";
    [ObservableProperty] public partial string Website { get; set; } = "";
    [ObservableProperty] public partial string Address { get; set; } = "";
    [ObservableProperty] public partial AccountChoice? Account { get; set; }
    [ObservableProperty] public partial CategoryChoice? Category { get; set; }
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial string OrderDiscountText { get; set; } = "";
    /// <summary>
    /// Title as loaded; Save compares it with the new title to decide on a rename.
    /// </summary>
    string _title = "";
    string _path = "";
    /// <summary>
    /// Every contact except the one being edited, used for the duplicate-title check.
    /// </summary>
    IReadOnlyList<Contact> _others = [];
    /// <summary>
    /// Discount as loaded; Save writes the discount only when the new value differs from this.
    /// </summary>
    decimal? _orderDiscountBefore;

    public ObservableCollection<AccountChoice> Accounts { get; } = [];
    public ObservableCollection<CategoryChoice> CategoryChoices { get; } = [];
    [ObservableProperty] public partial string GivenName { get; set; } = "";
    [ObservableProperty] public partial string FamilyName { get; set; } = "";
    [ObservableProperty] public partial string JobTitle { get; set; } = "";
    [ObservableProperty] public partial string BirthdayText { get; set; } = "";
    [ObservableProperty] public partial CompanyChoice? Company { get; set; }
    public ObservableCollection<CompanyChoice> CompanyChoices { get; } = [];
    public ObservableCollection<ListToggle> Lists { get; } = [];
    [ObservableProperty] public partial bool HasLists { get; set; }
    public ObservableCollection<DetailRow> Details { get; } = [];
    public PictureEditor Photo { get; } = new();
    /// <summary>
    /// The first entry is the kind a new detail row starts with in AddDetail.
    /// </summary>
    public IReadOnlyList<FilterChoice<string>> DetailKinds { get; } = Trail.Engine.People.DetailKinds.All
        .Select(k => new FilterChoice<string>(k, KindLabel(k))).ToList();

    /// <summary>
    /// Kinds without a label here are shown by their raw kind string.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "email" => Loc.T("people.email"),
        "phone" => Loc.T("people.phone"),
        "address" => Loc.T("people.address"),
        "url" => Loc.T("people.website"),
        "date" => Loc.T("people.date"),
        _ => kind,
    };

    // The given/family names drive the title while the title still matches what they imply, so
    // renaming someone does not mean setting the name twice.
    string _shownFromNames = "";
    /// <summary>
    /// Set while OpenAsync loads the names so FollowNames leaves the loaded title alone.
    /// </summary>
    bool _opening;

    /// <summary>
    /// If the title still equals the name shown from the previous names, it follows the new names.
    /// If someone typed a different title, it is kept and only the baseline moves on.
    /// </summary>
    void FollowNames()
    {
        if (_opening) return;
        var shown = Contact.ShownName(GivenName, FamilyName);
        if (TitleText.Trim() == _shownFromNames) TitleText = shown;
        _shownFromNames = shown;
    }
    partial void OnGivenNameChanged(string value) => FollowNames();
    partial void OnFamilyNameChanged(string value) => FollowNames();

    [RelayCommand]
    void ClearCompany() => Company = null;

    [RelayCommand]
    void AddDetail() => Details.Add(new DetailRow(DetailKinds[0], "", ""));

    [RelayCommand]
    void RemoveDetail(DetailRow? row)
    {
        // Null row from the view is ignored.
        if (row is not null) Details.Remove(row);
    }

    public async Task OpenAsync(Contact? contact, ContactKind kind, IReadOnlyList<Contact> all,
        IReadOnlyList<ContactList> lists)
    {
        _uid = contact?.Uid;
        _title = contact?.Title ?? "";
        _path = contact?.Path ?? "";
        // For a new contact, contact is null, so every contact is kept.
        _others = all.Where(c => c != contact).ToArray();
        IsNew = contact is null;
        IsCompany = kind == ContactKind.Company;
        // The valid accounts of the chart — a closed account takes no lines, and the one already
        // named on this contact stays on the list even then, so the sheet shows what is saved.
        await using (var db = AppServices.OpenDb())
        {
            var opened = await Stores.LedgerAsync(db);
            Accounts.Clear();
            // Closed accounts are dropped unless their number is the contact's saved account.
            foreach (var account in opened.Accounts.Where(a => a.Closed is null || a.Number == contact?.Account))
            {
                Accounts.Add(new AccountChoice(account));
            }
        }

        CategoryChoices.Clear();
        foreach (var choice in Categories.Choices(all.Select(c => c.Category))) CategoryChoices.Add(choice);
        TitleText = contact?.Title ?? "";
        Description = contact?.Description ?? "";
        Tags = contact is null ? "" : string.Join(", ", contact.Tags);
        Roles = contact is null ? "" : string.Join(", ", contact.Roles);
        IsPrivate = contact?.IsPrivate ?? false;
        IsBusiness = contact?.IsBusiness ?? false;
        Email = contact?.Email ?? "";
        Mobile = contact?.Mobile ?? "";
        Phone = contact?.Phone ?? "";
        Website = contact?.Website ?? "";
        Address = contact?.Address ?? "";
        // Stays null if the saved account is not among the offered accounts.
        Account = Accounts.FirstOrDefault(a => a.Account.Number == contact?.Account);
        Category = contact?.Category is null ? null : CategoryChoices.FirstOrDefault(c => c.Id == contact.Category);
        Message = "";

        CompanyChoices.Clear();
        // A company is never offered as its own company.
        foreach (var company in all.Where(c => c.Kind == ContactKind.Company && c != contact))
        {
            CompanyChoices.Add(new CompanyChoice(company.Uid, company.Title));
        }
        // Without the flag, loading names could rewrite the title when it matched the previous
        // contact's shown name.
        _opening = true;
        GivenName = contact?.GivenName ?? "";
        FamilyName = contact?.FamilyName ?? "";
        _opening = false;
        // Baseline for FollowNames, taken after the names are loaded.
        _shownFromNames = Contact.ShownName(GivenName, FamilyName);
        JobTitle = contact?.JobTitle ?? "";
        // The stored value is run through Birthdays.Typed for editing; Save parses it back with
        // Birthdays.Parse.
        BirthdayText = contact?.Birthday is { } iso ? Birthdays.Typed(iso) : "";
        Company = CompanyChoices.FirstOrDefault(c => c.Uid == contact?.Company);

        Lists.Clear();
        foreach (var list in lists)
        {
            // A new contact starts with every list toggled off.
            Lists.Add(new ListToggle(list, contact?.Lists.Contains(list.Uid) ?? false));
        }
        HasLists = Lists.Count > 0;

        Details.Clear();
        foreach (var detail in contact?.Details ?? [])
        {
            // An unknown detail kind gets a choice whose value and label are both the kind itself.
            // A date value that parses is reformatted for typing; otherwise the raw value is
            // shown.
            Details.Add(new DetailRow(DetailKinds.FirstOrDefault(k => k.Value == detail.Kind) ?? new(detail.Kind, detail.Kind),
                detail.Label, detail.Kind == "date" && Birthdays.Parse(detail.Value, out _) is { } date ? Birthdays.Typed(date) : detail.Value));
        }

        _orderDiscountBefore = contact?.OrderDiscount;
        // Formats with at most two decimals in Loc.Culture, so 12.50 shows as 12.5.
        OrderDiscountText = contact?.OrderDiscount is { } discount ? discount.ToString("0.##", Loc.Culture) : "";

        // The photo the contact already has.
        Photo.Show(contact?.Photo, null, () => "_resources/contacts");
        // Save compares the blanked hero path against this to decide whether a photo edit is
        // needed.
        _photoBefore = Writes.Blank(contact?.Photo);

        // Taken after every property is set, so the snapshots come from the same builders Save
        // uses.
        _before = contact is null ? null : Fields();
        _beforeLater = contact is null ? Empty() : LaterFields(contact.Birthday);
        IsOpen = true;
    }

    string? _photoBefore;

    /// <summary>
    /// Splits comma text into trimmed, non-empty entries; " a, ,b " gives a and b.
    /// </summary>
    static IReadOnlyList<string> List(string text) =>
        text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();

    /// <summary>
    /// Field set of the first edit. spheres holds private and/or business, or neither.
    /// </summary>
    Dictionary<string, JsonElement> Fields() => new()
    {
        ["kind"] = Writes.Json(IsCompany ? "company" : "person"),
        ["title"] = Writes.Json(TitleText.Trim()),
        ["description"] = Writes.Json(Writes.Blank(Description)),
        ["tags"] = Writes.Json(List(Tags)),
        ["roles"] = Writes.Json(List(Roles)),
        ["spheres"] = Writes.Json(new[] { IsPrivate ? "private" : null, IsBusiness ? "business" : null }.OfType<string>()),
        ["email"] = Writes.Json(Writes.Blank(Email)),
        ["mobile"] = Writes.Json(Writes.Blank(Mobile)),
        ["phone"] = Writes.Json(Writes.Blank(Phone)),
        ["website"] = Writes.Json(Writes.Blank(Website)),
        ["address"] = Writes.Json(Writes.Blank(Address)),
        ["account"] = Writes.Json(Account?.Account.Number),
        ["category"] = Writes.Json(Category?.Id),
    };

    // The rest ride in a second edit right behind the first. Person fields go null for a company.
    Dictionary<string, JsonElement> LaterFields(string? birthday) => new()
    {
        ["givenName"] = Writes.Json(IsCompany ? null : Writes.Blank(GivenName)),
        ["familyName"] = Writes.Json(IsCompany ? null : Writes.Blank(FamilyName)),
        ["jobTitle"] = Writes.Json(IsCompany ? null : Writes.Blank(JobTitle)),
        ["company"] = Writes.Json(IsCompany ? null : Company?.Uid.ToString()),
        ["birthday"] = Writes.Json(IsCompany ? null : birthday),
        ["details"] = Writes.Json(Details.Where(d => !string.IsNullOrWhiteSpace(d.Value))
            .Select(d => new
            {
                kind = d.Kind.Value,
                label = d.Label.Trim(),
                value = d.Kind.Value == "date"
                    ? Birthdays.Parse(d.Value, out _) ?? d.Value.Trim()
                    : d.Value.Trim()
            })),
        ["lists"] = Writes.Json(Lists.Where(l => l.IsOn).Select(l => l.List.Uid.ToString())),
    };

    /// <summary>
    /// Same keys as LaterFields with null values and empty arrays, used as the before state of a
    /// new contact.
    /// </summary>
    static Dictionary<string, JsonElement> Empty() => new()
    {
        ["givenName"] = Writes.Json<string>(null), ["familyName"] = Writes.Json<string>(null),
        ["jobTitle"] = Writes.Json<string>(null), ["company"] = Writes.Json<string>(null),
        ["birthday"] = Writes.Json<string>(null), ["details"] = Writes.Json(new object[0]),
        ["lists"] = Writes.Json(new string[0]),
    };

    [RelayCommand]
    void Cancel() => Unsaved.Leave();

    [RelayCommand]
    void ClearAccount() => Account = null;

    [RelayCommand]
    void ClearCategory() => Category = null;

    [RelayCommand]
    async Task Save()
    {
        // The title is filled from the names when it was left empty.
        if (TitleText.Trim().Length == 0 && !IsCompany)
            TitleText = Contact.ShownName(GivenName, FamilyName);
        // For a company an empty title is not filled from names and fails the check below.
        var title = TitleText.Trim();
        if (title.Length == 0)
        {
            Message = Loc.T("people.needsTitle");
            return;
        }
        // An invalid birthday stops the save before anything is written.
        var birthday = Birthdays.Parse(BirthdayText, out var valid);
        if (!valid)
        {
            Message = Loc.T("people.birthdayInvalid");
            return;
        }
        // Blank date rows are skipped here because LaterFields drops rows with blank values
        // anyway.
        if (Details.Any(d => d.Kind.Value == "date" && !string.IsNullOrWhiteSpace(d.Value)
                             && Birthdays.Parse(d.Value, out _) is null))
        {
            Message = Loc.T("people.dateInvalid");
            return;
        }

        // The company's order discount — blank takes no discount.
        decimal? orderDiscount = null;
        // For a person the discount stays null, so a discount saved earlier is cleared by the
        // discount edit below.
        if (IsCompany && OrderDiscountText.Trim().Length > 0)
        {
            // Accepts the range above 0 up to 100: 0 and 100.5 are rejected, 100 passes.
            if (PostingSheetViewModel.ParseAmount(OrderDiscountText) is not { } discount
                || discount <= 0 || discount > 100)
            {
                Message = Loc.T("people.orderDiscountInvalid");
                return;
            }
            orderDiscount = discount;
        }

        var kind = IsCompany ? ContactKind.Company : ContactKind.Person;
        // Titles clash case-insensitively and only within the same kind, so a person and a company
        // may share a title.
        if (_others.Any(c => c.Kind == kind && string.Equals(c.Title, title, StringComparison.OrdinalIgnoreCase)))
        {
            Message = Loc.T("people.titleTaken");
            return;
        }

        await using (var db = AppServices.OpenDb())
        {
            // Without a writer the card stays open and nothing is written.
            if (AppServices.WriterFor(db) is not { } writer) return;
            if (_uid is { } uid)
            {
                // Existing contact: passes the opening snapshot alongside the current fields.
                await Writes.SaveAsync(writer, "contact", uid, _before, Fields());
            }
            else
            {
                // New contact: the returned id is kept for the edits that follow.
                _uid = await writer.AddAsync("contact", Fields());
            }
            // The person fields, details and lists ride in a second edit right behind the first.
            await Writes.SaveAsync(writer, "contact", _uid, _beforeLater, LaterFields(birthday));
            // The picture rides its own edit.
            if (Writes.Blank(Photo.HeroPath) != _photoBefore && _uid is { } contactUid)
            {
                // Only the photo key is sent, so no other field is touched by this edit.
                await writer.EditAsync("contact", contactUid,
                    new Dictionary<string, JsonElement> { ["photo"] = Photo.HeroJson() });
            }

            // The order discount of the company travels its own edit.
            if (orderDiscount != _orderDiscountBefore && _uid is { } discountUid)
            {
                // Runs whenever the value differs from the one loaded, including clearing it to
                // null.
                await writer.EditAsync("contact", discountUid,
                    new Dictionary<string, JsonElement> { ["orderDiscount"] = Writes.Json(orderDiscount) });
            }

            // The comparison is case-sensitive, so changing only the case of a title also runs the
            // rename.
            if (!IsNew && _title.Length > 0 && title != _title)
            {
                await ContactRenaming.RenameAsync(db, writer, kind, _path, _title, title);
            }
            // Set before the card closes, so the callback can read which contact was saved.
            LastSaved = _uid;
        }
        // The card closes only after every write succeeded; a throwing write leaves it open.
        IsOpen = false;
        await _saved();
    }

    /// <summary>The card last saved, so the page can show the one it now holds.</summary>
    public Guid? LastSaved { get; private set; }

    [RelayCommand]
    async Task Delete()
    {
        // A contact that was never saved has nothing to delete.
        if (_uid is not { } uid) return;
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer) return;
            await writer.DeleteAsync("contact", uid);
        }
        IsOpen = false;
        await _saved();
    }
}
