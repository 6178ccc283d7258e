/*
 * Edits a recurring cost in a sheet and saves it under the "recurring" family. OpenNew fills
 * defaults and OpenEdit copies a stored record; both call Reset first and end by setting IsOpen.
 * The derived title is recomputed from the start date, company and reference. SaveAsync checks the
 * title, amount and interval, then writes a JSON field map and calls DoneAsync only when the write
 * reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>The sheet for a RECURRING commitment — a bill's
/// frame carrying a cadence, an interval, an open-ended run and a
/// status. Its title carries the finance-note shape starred against
/// its own day, like a bill's.</summary>
public partial class RecurringSheetViewModel : MoneySheetViewModel
{
    private readonly BillSheetViewModel billSheet;

    public RecurringSheetViewModel(
        Func<Task> saved,
        BillSheetViewModel bills)
        : base(saved)
    {
        billSheet = bills;
        intervalText = "1";
    }

    protected override string Family => "recurring";

    /// <summary>
    /// The start date doubles as the filing day, so a sheet with no start date has no filing day.
    /// </summary>
    protected override DateTime? FilingDay => StartDate;

    public IReadOnlyList<Choice<RecurringCadence>> Cadences =>
        Categories.Cadences;

    public IReadOnlyList<Choice<RecurringStatus>> Statuses =>
        Categories.RecurringStatuses;

    [ObservableProperty]
    private Choice<RecurringCadence>? cadence;

    [ObservableProperty]
    private string intervalText = "1";

    /// <summary>When it begins; also the day it is filed under.</summary>
    [ObservableProperty]
    private DateTime? startDate;

    /// <summary>When it ends; empty means open-ended.</summary>
    [ObservableProperty]
    private DateTime? endDate;

    [ObservableProperty]
    private Choice<RecurringStatus>? status;

    public BillSheetViewModel Bills => billSheet;

    /// <summary>
    /// Reset receives null uid and record, so the sheet starts as a new entry. The First calls
    /// throw if Cadences lacks Monthly or Statuses lacks Active.
    /// </summary>
    public void OpenNew(MoneyContext context, string day)
    {
        Reset(context, null, null,
            context.AccountsOf());
        Cadence = Cadences.First(
            c => c.Value == RecurringCadence.Monthly);
        Status = Statuses.First(
            s => s.Value == RecurringStatus.Active);
        IntervalText = "1";
        StartDate = Writes.Day(day);
        EndDate = null;
        // Derive is called explicitly because setting StartDate triggers it only when the value
        // actually changes.
        Derive();
        IsOpen = true;
    }

    public void OpenEdit(
        MoneyContext context,
        Trail.Data.Stored<RecurringCost> stored)
    {
        RecurringCost cost = stored.Record;
        Reset(context, stored.Uid, cost,
            context.AccountsOf());
        ShowDocuments(cost.DocumentPaths);
        TitleText = cost.Title;
        Company = cost.CompanyTitle ?? "";
        Reference = cost.Reference ?? "";
        AmountText = Writes.Figure(cost.Amount);
        // A record with no currency falls back to the context's home currency.
        Currency = cost.Currency ?? context.Home;
        // First throws if the stored cadence or status is missing from its choice list.
        Cadence = Cadences.First(
            c => c.Value == cost.Cadence);
        Status = Statuses.First(
            s => s.Value == cost.Status);
        IntervalText = cost.Interval.ToString(Loc.Culture);
        // Setting StartDate re-derives the title through OnStartDateChanged, but only when the
        // value differs from the one before.
        StartDate = Writes.Day(cost.StartDate);
        EndDate = Writes.Day(cost.EndDate);
        Account = AccountOf(cost.Account);
        Category = CategoryOf(cost.Category);
        Area = cost.AreaTitle ?? "";
        IsOpen = true;
    }

    protected override void Derive()
    {
        // A missing start date passes null for the date, so the stem is built from company and
        // reference alone.
        DerivedTitle = Trail.Engine.Money.Bills.FinanceNoteStem(
            StartDate is DateTime d
                ? DateOnly.FromDateTime(d) : null,
            Company,
            Reference);
    }

    partial void OnStartDateChanged(DateTime? value) => Derive();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A blank amount is allowed and is saved as null. Only non-blank text that fails to parse
        // is rejected.
        decimal? amount = PostingSheetViewModel.ParseAmount(AmountText);
        if (Title.Length == 0
            || (AmountText.Trim().Length > 0 && amount is null)
            || !int.TryParse(IntervalText.Trim(), out int interval)
            || interval < 1)
        {
            // The message follows the order of the checks. For example, title "Rent", amount
            // "12.50" and interval "0" yields money.badInterval.
            Message = Title.Length == 0
                ? Loc.T("money.needsName")
                : amount is null && AmountText.Trim().Length > 0
                    ? Loc.T("problem.NoAmount")
                    : Loc.T("money.badInterval");
            return;
        }
        var record = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["title"] = Writes.Json(Title),
            ["companyTitle"] = Writes.Json(Writes.Blank(Company)),
            ["areaTitle"] = Writes.Json(Writes.Blank(Area)),
            ["category"] = Writes.Json(Category?.Id),
            ["amount"] = Writes.Json(amount is decimal value
                ? Balances.RoundCents(value) : (decimal?)null),
            ["currency"] = Writes.Json(Writes.Upper(Currency)),
            ["cadence"] = Writes.Json(ExpenseVocabulary.Id(
                (Cadence ?? Cadences[1]).Value)),
            ["interval"] = Writes.Json(interval),
            ["startDate"] = Writes.Json(Writes.Iso(StartDate)),
            ["endDate"] = Writes.Json(Writes.Iso(EndDate)),
            ["status"] = Writes.Json(ExpenseVocabulary.Id(
                (Status ?? Statuses[0]).Value)),
            ["account"] = Writes.Json(Account?.Account.Number),
            ["reference"] = Writes.Json(Writes.Blank(Reference)),
            ["documentPaths"] = DocumentPaths()
        };
        // On a failed write the sheet stays open and DoneAsync is not called.
        if (await WriteAsync("recurring", record))
        {
            await DoneAsync();
        }
    }

    [RelayCommand]
    private Task DeleteAsync() => DeleteAsync("recurring");
}
