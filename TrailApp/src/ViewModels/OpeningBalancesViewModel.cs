using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One account's opening balance as the user is entering it: the
/// figure as typed plus the account it belongs to.</summary>
public partial class OpeningLine(Account account) : ObservableObject
{
    public Account Account { get; } = account;

    /// <summary>The account's number and its name, e.g. "1010 Bank account".</summary>
    public string Label => $"{Account.Number} {Titles.Of(Account)}";

    /// <summary>The account's currency, for the amount's own label.</summary>
    public string Currency => Account.Currency ?? "";

    /// <summary>The opening balance as typed, parsed only on save.</summary>
    [ObservableProperty] public partial string AmountText { get; set; } = account.Opening == 0 ? "" : account.Opening.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>Sets the opening balance of every asset and liability account the
/// books hold that has not been closed.</summary>
public sealed partial class OpeningBalancesViewModel(Func<Task> saved) : EditSheet
{
    public ObservableCollection<OpeningLine> Lines { get; } = [];
    [ObservableProperty] public partial DateTime? Day { get; set; }
    [ObservableProperty] public partial string Message { get; set; } = "";

    /// <summary>Loads every open asset and liability account. The day is the
    /// first opening date already set, else the day before the first posting,
    /// else today.</summary>
    public void Open(LedgerData ledger)
    {
        Lines.Clear();
        foreach (var account in ledger.Accounts.Where(a => a.Kind is AccountKind.Asset or AccountKind.Liability &&
            a.Closed == null))
        {
            Lines.Add(new OpeningLine(account));
        }

        // The first account with any opening date wins, so all open accounts are saved to that one
        // shared day.
        string? day = ledger.Accounts.Select(a => a.OpeningDate).FirstOrDefault(d => d != null);
        // Dates are ISO "yyyy-MM-dd" strings, so an ordinal sort is also a date sort; with no
        // postings this is null.
        string? firstPosting = ledger.Postings.Select(p => p.Date).Order(StringComparer.Ordinal).FirstOrDefault();
        if (day == null)
        {
            // A first posting on 2024-03-01 gives an opening day of 2024-02-29, so the opening
            // balances sit before all activity.
            day = firstPosting != null
                ? Iso(DateOnly.ParseExact(firstPosting, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(-1))
                : AppServices.Today;
        }
        Day = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        Message = "";
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A blank field is not an error: it reads as zero. Only text that is present and fails to
        // parse blocks the save.
        var bad = Lines.Where(l => l.AmountText.Trim().Length > 0 && PostingSheetViewModel.ParseAmount(l.AmountText) == null)
            .ToList();
        // Nothing is written unless every line parses and a day is chosen, so a save never leaves
        // half the accounts updated.
        if (bad.Count > 0 || Day is null)
        {
            Message = Day is null ? Loc.T("problem.NoDate")
                : Loc.T("openings.unreadable", string.Join(", ", bad.Select(l => l.Account.Number)));
            return;
        }

        string day = Iso(DateOnly.FromDateTime(Day.Value));
        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            if (writer is null) { return; }

            foreach (var line in Lines)
            {
                // A blank or unparseable amount becomes zero here; it is rounded to cents before
                // the comparison below, so a figure typed with more decimals than stored is not
                // written again as a change.
                decimal amount = Balances.RoundCents(PostingSheetViewModel.ParseAmount(line.AmountText).GetValueOrDefault());
                // Only the fields that change are written. An account left at
                // zero with no opening date keeps having none; any other
                // account gets the sheet's day as its opening date.
                var fields = new Dictionary<string, System.Text.Json.JsonElement>();
                if (amount != line.Account.Opening)
                {
                    fields["opening"] = System.Text.Json.JsonSerializer.SerializeToElement(amount);
                }
                // A zero account that already had an opening date keeps getting one, so clearing
                // its amount moves its date to the sheet's day and does not drop it.
                string? openingDate = amount == 0 && line.Account.OpeningDate == null ? null : day;
                if (openingDate != line.Account.OpeningDate)
                {
                    fields["openingDate"] = System.Text.Json.JsonSerializer.SerializeToElement(openingDate);
                }
                // Accounts with nothing changed are skipped entirely, so an untouched sheet writes
                // no records.
                if (fields.Count > 0)
                {
                    await writer.EditAsync("account", Mapping.AccountUid(line.Account.Number), fields);
                }
            }
        }

        // The sheet closes and the callback runs only after every write has finished; an early
        // return above leaves it open.
        IsOpen = false;
        await saved();
    }

    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
