using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Seed;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>A new year's book, or one being revised.</summary>
///
/// <remarks>The sheet opens on a stored book, or on a copy of another one, with one
/// editor line per budget line.  Saving adds the book when it is new, then adds each
/// new line, writes only the fields that changed on a kept line, and deletes the lines
/// that were removed.</remarks>
public partial class BudgetEditorViewModel : EditSheet
{
    private readonly Func<Task> _saved;

    public BudgetEditorViewModel(Func<Task> saved) => _saved = saved;

    public ObservableCollection<BudgetLineViewModel> Lines { get; } = [];

    /// <summary>The accounts a book may settle through: none, then every open bank or
    /// cash account, in the order the ledger keeps them.</summary>
    public ObservableCollection<AccountChoice> Holding { get; } = [];

    [ObservableProperty]
    public partial bool IsNew { get; set; } = true;

    [ObservableProperty]
    public partial string Heading { get; set; } = "";

    [ObservableProperty]
    public partial AccountChoice? Via { get; set; }

    [ObservableProperty]
    public partial string Currency { get; set; } = "";

    [ObservableProperty]
    public partial string Summary { get; set; } = "";

    [ObservableProperty]
    public partial string Message { get; set; } = "";

    /// <summary>The stored row being revised, or <c>null</c> for a new one.</summary>
    private StoredBudget? _budget;

    private int _year;

    private IReadOnlyList<AccountChoice> _accounts = [];

    /// <summary>The holding choices a line may name: the book's own, then every open
    /// bank or cash account.</summary>
    private IReadOnlyList<AccountChoice> _lineHolding = [];

    private IReadOnlyList<MonthChoice> _months = [];

    /// <summary>The chart's accounts by number, for telling transfer lines apart.</summary>
    private IReadOnlyDictionary<int, Account> _byNumber = new Dictionary<int, Account>();

    public void Open(LedgerData ledger, int year, StoredBudget? budget, AccountBudget? copyFrom, string home)
    {
        _budget = budget;
        _year = year;
        IsNew = budget is null;
        Heading = Loc.T("ledger.budgetHeading", year);
        _byNumber = Chart.AccountsByNumber(ledger.Accounts);
        _accounts = [.. ledger.Accounts
            .Where(a => a.Closed is null)
            .Select(a => new AccountChoice(a))];
        List<AccountChoice> settle = [.. ledger.Accounts
            .Where(a => a.Closed is null && a.Kind is AccountKind.Asset)
            .Select(a => new AccountChoice(a))];
        AccountChoice none = new(new Account { Number = 0, Title = Loc.T("budget.viaNone"), Kind = AccountKind.Asset });
        AccountChoice inherited = new(new Account { Number = 0, Title = Loc.T("budget.viaFromBudget"), Kind = AccountKind.Asset });
        Holding.Clear();
        foreach (AccountChoice a in settle.Prepend(none))
            Holding.Add(a);
        // A line's choices start with "from the book" instead of "none", so a line may defer to
        // the book's account.
        _lineHolding = [inherited, .. settle];
        _months =
        [
            new MonthChoice(null, Loc.T("budget.noMonth")),
            .. Enumerable.Range(1, 12).Select(m => new MonthChoice(m, Formats.MonthName(new DateOnly(year, m, 1)))),
        ];

        // A stored book wins over the one being copied; a copied book's lines get no ids, so every
        // line is saved as new.
        AccountBudget? source = budget?.Budget ?? copyFrom;
        // Falls back to the first entry, the "none" choice, when the source names no account or
        // one that is closed or not bank or cash.
        Via = Holding.FirstOrDefault(a => a.Account.Number == source?.Via) ?? Holding[0];
        Currency = source?.Currency ?? home;

        Lines.Clear();
        if (source is not null)
        {
            for (int i = 0; i < source.Lines.Count; i++)
                Lines.Add(new BudgetLineViewModel(budget?.LineIds[i], source.Lines[i],
                    _accounts, _lineHolding, _months, year, Update));
        }
        Message = "";
        Update();
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private void AddLine()
    {
        Lines.Add(new BudgetLineViewModel(null, null, _accounts, _lineHolding, _months, _year, Update));
        Update();
    }

    [RelayCommand]
    private void RemoveLine(BudgetLineViewModel? line)
    {
        if (line is not null)
            Lines.Remove(line);
        Update();
    }

    /// <summary>Refresh the total, counting every line but transfers: a transfer only
    /// moves a sum the book already holds.</summary>
    private void Update()
    {
        IEnumerable<AccountBudgetLine> money = Lines.Select(l => l.Line)
            .OfType<AccountBudgetLine>().Where(l => !Budget.IsTransferLine(l, _byNumber));
        Summary = Loc.T("budget.summary", Formats.Money(Budget.BudgetYear(money).Total, Currency));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Lines that have no budget line yet are left out of the save, so their positions are
        // counted among the saved lines only.
        List<BudgetLineViewModel> lines = [.. Lines.Where(l => l.Line is not null)];
        // A line whose amount text is blank is let through; only text that is present but will not
        // parse stops the save, and then nothing is written.
        if (Lines.Any(l => l.Line is not null && PostingSheetViewModel.ParseAmount(l.AmountText) is null
            && l.AmountText.Trim().Length > 0))
        {
            Message = Loc.T("problem.NoAmount");
            return;
        }

        await using (TrailDb db = AppServices.OpenDb())
        {
            IRecordWriter? writer = AppServices.WriterFor(db);
            // With no writer nothing is saved, and the sheet stays open.
            if (writer is null) return;
            // The "none" choice has number 0, which is written as no account rather than as
            // account 0.
            int? via = Via is { Account.Number: not 0 } v ? v.Account.Number : null;
            Guid budget;
            if (_budget is null)
            {
                budget = await writer.AddAsync("budget", new Dictionary<string, JsonElement>
                {
                    ["title"] = Writes.Json(_year.ToString(CultureInfo.InvariantCulture)),
                    ["period"] = Writes.Json(_year.ToString(CultureInfo.InvariantCulture)),
                    ["currency"] = Writes.Json(Writes.Upper(Currency)),
                    ["closedThrough"] = Writes.Json(0),
                    ["via"] = Writes.Json(via),
                });
            }
            else
            {
                budget = _budget.Uid;
                await Writes.SaveAsync(writer, "budget", budget, _budget.Budget,
                    new Dictionary<string, JsonElement>
                    {
                        ["currency"] = Writes.Json(Writes.Upper(Currency)),
                        ["via"] = Writes.Json(via),
                    });
            }
            // Pairs each stored line id with the line at the same index; this relies on the ids
            // and lines being kept in the same order.
            Dictionary<Guid, AccountBudgetLine> before = _budget is null
                ? []
                : _budget.LineIds.Zip(_budget.Budget.Lines).ToDictionary(p => p.First, p => p.Second);

            for (int i = 0; i < lines.Count; i++)
            {
                Dictionary<string, JsonElement> fields = BudgetLines.Fields(lines[i].Line!, i);
                // A line with an id that the stored book does not hold, as on a copied book, is
                // added as a new line rather than edited.
                if (lines[i].Uid is { } uid && before.TryGetValue(uid, out AccountBudgetLine? old))
                {
                    // A kept line's stored position is its index in the line ids it was loaded
                    // with; it is compared as a double because that is how the written position is
                    // read back.
                    Dictionary<string, JsonElement> was = new(fields) { ["position"] = Writes.Json((double)_budget!.LineIds.ToList().IndexOf(uid)) };
                    // Only the fields that differ from the stored line are sent; a field the
                    // stored line does not carry counts as changed, so it is written.
                    Dictionary<string, JsonElement> changes = fields
                        .Where(f => f.Key == "position" ? f.Value.GetDouble() != was["position"].GetDouble() : !Same(old, f.Key, f.Value))
                        .ToDictionary(f => f.Key, f => f.Value);
                    if (changes.Count > 0)
                        await writer.EditAsync("budgetLine", uid, changes);
                }
                else
                {
                    // A new line is tied to the book's id, which for a new book is only known
                    // after the book itself has been added above.
                    fields["budget"] = Writes.Json(budget);
                    await writer.AddAsync("budgetLine", fields);
                }
            }
            // A stored line whose id no longer appears among the saved lines was removed on the
            // sheet, and is deleted after the adds and edits.
            foreach (Guid uid in before.Keys.Except(lines.Select(l => l.Uid).OfType<Guid>()))
                await writer.DeleteAsync("budgetLine", uid);
        }

        // The sheet closes before the saved callback runs.
        IsOpen = false;
        await _saved();
    }

    /// <summary>Does a saved line still carry this field — studying the JSON form the
    /// book is written in, so the check names the same shape the record is kept as.</summary>
    private static bool Same(AccountBudgetLine old, string field, JsonElement now)
    {
        // The stored line is serialized with the same options the book is written in, so the field
        // names match the keys the field builder produced.
        JsonElement saved = JsonSerializer.SerializeToElement(old, SeedFolder.Json);
        if (!saved.TryGetProperty(field, out JsonElement current)) return false;
        // Numbers are compared as decimals, so two spellings of one value, such as 10 and 10.0,
        // count as the same.
        return current.ValueKind == JsonValueKind.Number && now.ValueKind == JsonValueKind.Number
            ? current.GetDecimal() == now.GetDecimal()
            : JsonElement.DeepEquals(current, now);
    }
}
