using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>
/// The common ground of the money sheets: choices drawn from the records
/// already written, the home currency as a beginning, the documents filed with
/// the record, and saving or deleting the record through the book's writer.
/// </summary>
public abstract partial class MoneySheetViewModel :
    EditSheet, IDocumentHolder
{
    private readonly Func<Task> onSaved;

    protected MoneySheetViewModel(Func<Task> saved)
    {
        onSaved = saved;
        Accounts    = [];
        Names       = [];
        Areas       = [];
        CategoryChoices = [];
        isNew = true;
        titleText = "";
        derivedTitle = "";
        company = "";
        reference = "";
        amountText = "";
        currency = "";
        area = "";
        message = "";
        Documents = [];
        Context   = MoneyContext.Empty;
    }

    /// <summary>The record families a record may be filed under.</summary>
    protected abstract string Family { get; }

    /// <summary>
    /// The day the document folder is named after, when there is one.
    /// </summary>
    protected abstract DateTime? FilingDay { get; }

    protected abstract void Derive();

    public ObservableCollection<AccountChoice>  Accounts   { get; }
    public ObservableCollection<string>         Names      { get; }
    public ObservableCollection<string>         Areas      { get; }
    public ObservableCollection<CategoryChoice> CategoryChoices { get; }

    [ObservableProperty] private bool    isNew = true;
    [ObservableProperty] private string titleText = "";
    [ObservableProperty] private string derivedTitle = "";
    [ObservableProperty] private string company = "";
    [ObservableProperty] private string reference = "";
    [ObservableProperty] private string amountText = "";
    [ObservableProperty] private string currency = "";
    [ObservableProperty] private AccountChoice? account;
    [ObservableProperty] private CategoryChoice? category;
    [ObservableProperty] private string area = "";
    [ObservableProperty] private string message = "";

    // -------------------------------------------------------------------------
    // Documents
    // -------------------------------------------------------------------------

    public ObservableCollection<DocumentItem> Documents { get; }

    protected void ShowDocuments(IEnumerable<string> paths)
    {
        Documents.Clear();
        // Blank paths are skipped and the others are trimmed, so stray empty entries in stored
        // data never show as documents.
        foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
            Documents.Add(DocumentItem.Of(path.Trim()));
    }

    [RelayCommand]
    private async Task AddDocumentAsync()
    {
        var picker = AppServices.Picker;
        if (picker is null) return;

        var source = await picker.PickFileAsync(Loc.T("documents.pick"), "*");
        if (source is null) return;

        try
        {
            // The folder is named by the filing day as yyyy-MM-dd in the invariant culture, for
            // example 2024-03-05. Without a filing day it takes AppServices.Today.
            var folder = Trail.Data.Attachments.DocumentFolder(
                Family, FilingDay is DateTime day ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : AppServices.Today);
            Documents.Add(DocumentItem.Of(AppServices.AddAttachment(source, folder)));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("documents.addFailed", error.Message);
        }
    }

    [RelayCommand] private void RemoveDocument(DocumentItem? item) { if (item is not null) Documents.Remove(item); }
    [RelayCommand] private Task OpenDocumentAsync(DocumentItem item) => DocumentItem.OpenAsync(item);

    /// <summary>The paths of the documents, as one JSON value.</summary>
    protected JsonElement DocumentPaths() => Writes.Json(Documents.Select(d => d.Path));

    /// <summary>Everything the choices are drawn from.</summary>
    protected MoneyContext Context { get; private set; }

    /// <summary>The record being changed, or absent if it is a new one.</summary>
    protected Guid? Uid { get; private set; }

    /// <summary>What the record is before it is saved.</summary>
    protected object? Before { get; private set; }

    /// <summary>Fills the sheet afresh for a new record or for the one given by <paramref name="uid"/>.</summary>
    protected void Reset(MoneyContext context, Guid? uid, object? before, IEnumerable<AccountChoice> accounts)
    {
        Context    = context;
        Uid        = uid;
        // Kept so the writer can compare it with the new fields when the record is saved.
        Before     = before;
        // A null uid means a new record. Only a new record takes a known company's usual account
        // and category.
        IsNew      = uid is null;

        Replace(Accounts, accounts);
        Replace(Names, context.Names);
        Replace(Areas, context.Areas);
        Replace(CategoryChoices, context.Categories);

        // All the text fields are cleared at once. Each change runs its handler, so
        // OnCompanyChanged finds no company and Derive runs against empty values.
        TitleText = Company = Reference = AmountText = Area = Message = "";
        Documents.Clear();
        // The home currency from the context is where the sheet begins. The user may change it
        // afterwards.
        Currency  = context.Home;
        Account   = null;
        Category  = null;
    }

    protected static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>
    /// Looks first in the offered choices so the same instance is selected. Falls back to any
    /// ledger account with that number, so an account left out of the choices can still be shown.
    /// Gives null when neither has it.
    /// </summary>
    protected AccountChoice? AccountOf(int? number) => number is null ? null :
        Accounts.FirstOrDefault(a => a.Account.Number == number)
        ?? Context.Ledger.Accounts.Where(a => a.Number == number)
                  .Select(a => new AccountChoice(a)).FirstOrDefault();

    /// <summary>
    /// An id that is not among the choices still gets its own CategoryChoice, so a stored category
    /// is never lost from the sheet.
    /// </summary>
    protected CategoryChoice? CategoryOf(string? id) => id is null ? null :
        CategoryChoices.FirstOrDefault(c => c.Id == id) ?? new CategoryChoice(id);

    protected virtual void AmountChanged() { }

    /// <summary>
    /// A typed title counts only when it is not blank, and then it is trimmed. Otherwise the
    /// derived title is used.
    /// </summary>
    protected string Title => TitleText.Trim().Length > 0 ? TitleText.Trim() : DerivedTitle;

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    partial void OnCompanyChanged(string value)
    {
        // For a new record, picking a company that already exists brings in its
        // usual account and category.
        var known = Context.Counterparties.FirstOrDefault(c =>
            string.Equals(c.Title, value.Trim(), StringComparison.OrdinalIgnoreCase))?.Defaults;

        // An existing record keeps what it has, so editing its company never overwrites a chosen
        // account or category.
        if (known is not null && IsNew)
        {
            if (known.Account is int account) Account = AccountOf(account);
            if (known.Category is string category) Category = CategoryOf(category);
        }

        // Runs whether or not the company is known, so the derived values follow every keystroke.
        Derive();
    }

    partial void OnReferenceChanged(string value) => Derive();
    partial void OnAmountTextChanged(string value) => AmountChanged();

    // -------------------------------------------------------------------------
    // Saving
    // -------------------------------------------------------------------------

    /// <summary>Records the entity and its fields; false when there is no writer.</summary>
    protected async Task<bool> WriteAsync(string entity, IReadOnlyDictionary<string, JsonElement> fields)
    {
        await using var db = AppServices.OpenDb();

        var writer = AppServices.WriterFor(db);
        // With no writer nothing is saved, and the caller must not close the sheet.
        if (writer is null) return false;

        await Writes.SaveAsync(writer, entity, Uid, Before, fields);
        return true;
    }

    /// <summary>Deletes the record and closes the sheet.</summary>
    protected async Task DeleteAsync(string entity)
    {
        // A new record has nothing stored to delete.
        if (Uid is not Guid key) return;

        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            // With no writer the sheet stays open and onSaved is not called.
            if (writer is null) return;
            await writer.DeleteAsync(entity, key);
        }

        // The database is disposed before the sheet closes, so onSaved reloads after the delete is
        // done.
        IsOpen = false;
        await onSaved();
    }

    protected async Task DoneAsync()
    {
        IsOpen = false;
        await onSaved();
    }
}
