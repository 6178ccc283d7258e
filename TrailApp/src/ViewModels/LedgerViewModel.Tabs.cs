using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;

namespace TrailApp.ViewModels;

/// <summary>
/// What the Ledger shows: one tab at a time, across the finance and
/// shopping halves.
/// </summary>
public partial class LedgerViewModel : ViewModelBase
{
    /// <summary>Whether the current user may add or edit accounts.</summary>
    [ObservableProperty]
    public partial bool CanManageAccounts { get; set; }

    /// <summary>The classified chart-of-accounts import.</summary>
    public ChartImportViewModel ChartImport { get; }

    /// <summary>Whether the book has no accounts yet.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OffersChart))]
    public partial bool HasNoAccounts { get; set; }

    /// <summary>Whether to offer adopting a chart: an empty book, off the store build.</summary>
    public bool OffersChart => HasNoAccounts && !Services.Platform.Store;

    /// <summary>The money skin.</summary>
    public MoneyViewModel Money { get; }

    /// <summary>The budget editor.</summary>
    public BudgetEditorViewModel BudgetEditor { get; }

    /// <summary>The posting sheet composer.</summary>
    public PostingSheetViewModel Sheet { get; }

    /// <summary>Guided opening balances.</summary>
    public OpeningBalancesViewModel Openings { get; }

    /// <summary>CSV statement import.</summary>
    public StatementImportViewModel Import { get; }

    /// <summary>The tab that fills the left pane.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAccounts), nameof(IsStatement), nameof(IsIncome), nameof(IsBalance),
        nameof(IsBudget), nameof(ShowsStatement), nameof(IsBills), nameof(IsRecurring), nameof(IsPurchases),
        nameof(IsTaxes), nameof(IsLedgerTab), nameof(HasPeriodSpan), nameof(IsRetirement), nameof(ShowsPeriod),
        nameof(IsProducts), nameof(IsShoppingLists))]
    public partial LedgerTab Tab { get; set; } = LedgerTab.Accounts;

    /// <summary>Whether the shopping half shows, rather than the finance half.</summary>
    [ObservableProperty]
    public partial bool IsShopping { get; set; }

    /// <summary>The tabs that belong to the shopping half.</summary>
    public static bool IsShoppingTab(LedgerTab tab) =>
        tab is LedgerTab.Purchases or LedgerTab.Products or LedgerTab.ShoppingLists;

    /// <summary>Shows one half; switches the tab when it belongs to the other half.</summary>
    public void ShowHalf(bool shopping)
    {
        // IsShopping is set before Tab changes, so handlers that run on the Tab change already see
        // the new half. Nothing here stops IsShopping being set directly to a value that disagrees
        // with Tab; only ShowHalf keeps the two in step.
        IsShopping = shopping;
        // A tab is shopping exactly when IsShoppingTab says so, which is Purchases, Products or
        // ShoppingLists; every other tab counts as finance. When the current tab already belongs
        // to the requested half it is left alone. Calling ShowHalf(true) while on Products keeps
        // Products, but calling it while on Budget moves to the remembered shopping tab. Any tab
        // added to the shopping half has to be added to IsShoppingTab as well, or ShowHalf will
        // treat it as finance.
        if (IsShoppingTab(Tab) != shopping)
        {
            // Lands on the tab last shown in the requested half, so the pane never shows a tab
            // from the half that is hidden. _shoppingTab and _financeTab are read here but never
            // set in this class, so whatever assigns them has to keep _shoppingTab a shopping tab
            // and _financeTab a finance tab. Otherwise the half and the tab disagree again as soon
            // as they are switched.
            Tab = shopping ? _shoppingTab : _financeTab;
        }
    }

    /// <summary>Whether a bill schedule fills the left pane.</summary>
    public bool IsBills => Tab == LedgerTab.Bills;
    /// <summary>Whether the recurring schedule fills the left pane.</summary>
    public bool IsRecurring => Tab == LedgerTab.Recurring;
    /// <summary>Whether the buying history fills the left pane.</summary>
    public bool IsPurchases => Tab == LedgerTab.Purchases;
    /// <summary>Whether the tax ledger fills the left pane.</summary>
    public bool IsTaxes => Tab == LedgerTab.Taxes;
    /// <summary>Whether the current tab is one of the ledger's own tabs
    /// (not a money or shopping tab).</summary>
    public bool IsLedgerTab => Tab is not (LedgerTab.Bills or LedgerTab.Recurring or LedgerTab.Purchases
        or LedgerTab.Taxes or LedgerTab.Retirement or LedgerTab.Products or LedgerTab.ShoppingLists);
    /// <summary>Whether the span selector shows.</summary>
    public bool HasPeriodSpan => Tab is not LedgerTab.Taxes;
    /// <summary>Whether the month stepper shows.</summary>
    public bool ShowsPeriod => Tab is not (LedgerTab.Retirement or LedgerTab.Products or LedgerTab.ShoppingLists);
    /// <summary>Whether the retirement scenario fills the left pane.</summary>
    public bool IsRetirement => Tab == LedgerTab.Retirement;
    /// <summary>Whether the product catalogue fills the left pane.</summary>
    public bool IsProducts => Tab == LedgerTab.Products;
    /// <summary>Whether the shopping lists fill the left pane.</summary>
    public bool IsShoppingLists => Tab == LedgerTab.ShoppingLists;
    /// <summary>Whether the accounts list fills the left pane.</summary>
    public bool IsAccounts => Tab == LedgerTab.Accounts;
    /// <summary>Whether a statement fills the left pane.</summary>
    public bool IsStatement => Tab == LedgerTab.Statement;
    /// <summary>Whether the income statement fills the left pane.</summary>
    public bool IsIncome => Tab == LedgerTab.Income;
    /// <summary>Whether the balance statement fills the left pane.</summary>
    public bool IsBalance => Tab == LedgerTab.Balance;
    /// <summary>Whether the budget report fills the left pane.</summary>
    public bool IsBudget => Tab == LedgerTab.Budget;

    /// <summary>The span the statements are computed over.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMonthSpan), nameof(IsQuarterSpan), nameof(IsYearSpan))]
    public partial LedgerSpan Span { get; set; } = LedgerSpan.Month;

    /// <summary>Whether the month span is set.</summary>
    public bool IsMonthSpan => Span == LedgerSpan.Month;
    /// <summary>Whether the quarter span is set.</summary>
    public bool IsQuarterSpan => Span == LedgerSpan.Quarter;
    /// <summary>Whether the year span is set.</summary>
    public bool IsYearSpan => Span == LedgerSpan.Year;

    /// <summary>Any day within the period the statements cover.</summary>
    [ObservableProperty]
    public partial System.DateOnly Anchor { get; set; }

    /// <summary>The period's wording, e.g. "April 2026".</summary>
    [ObservableProperty]
    public partial string PeriodLabel { get; set; } = string.Empty;

    /// <summary>The trial balance line for the period.</summary>
    [ObservableProperty]
    public partial string Summary { get; set; } = string.Empty;

    /// <summary>The selected account.</summary>
    [ObservableProperty]
    public partial AccountChoice? SelectedAccount { get; set; }

    /// <summary>The selected account's caption.</summary>
    [ObservableProperty]
    public partial string? AccountCaption { get; set; }

    /// <summary>The selected account's name.</summary>
    [ObservableProperty]
    public partial string? AccountTitle { get; set; }

    /// <summary>The caption beside the account's balance.</summary>
    [ObservableProperty]
    public partial string? BalanceCaption { get; set; }

    /// <summary>The account's balance, formatted.</summary>
    [ObservableProperty]
    public partial string? BalanceText { get; set; }

    /// <summary>
    /// The selected account has postings in the period, so the statement has rows.
    /// </summary>
    [ObservableProperty]
    public partial bool HasStatement { get; set; }

    /// <summary>Net income in the period, or null until the income statement computes.</summary>
    [ObservableProperty]
    public partial string? IncomeResult { get; set; }

    /// <summary>Whether the income result's amount is negative.</summary>
    [ObservableProperty]
    public partial bool IncomeResultNegative { get; set; }

    /// <summary>Net worth at the period's end.</summary>
    [ObservableProperty]
    public partial string BalanceNet { get; set; } = string.Empty;

    /// <summary>The balance sheet's "as of" heading.</summary>
    [ObservableProperty]
    public partial string BalanceHeading { get; set; } = string.Empty;

    /// <summary>The income statement's period heading, e.g. "April 2026".</summary>
    [ObservableProperty]
    public partial string IncomeHeading { get; set; } = string.Empty;

    /// <summary>
    /// A sentence about categorized purchases not all of which were itemized, or null.
    /// </summary>
    [ObservableProperty]
    public partial string? MissingNote { get; set; }

    /// <summary>Whether any accounts are budgeted for the period.</summary>
    [ObservableProperty]
    public partial bool HasBudget { get; set; }

    /// <summary>The budget report's heading.</summary>
    [ObservableProperty]
    public partial string BudgetHeading { get; set; } = string.Empty;

    /// <summary>A note on the budget report, or null.</summary>
    [ObservableProperty]
    public partial string? BudgetNote { get; set; }

    /// <summary>The measures' heading.</summary>
    [ObservableProperty]
    public partial string MeasureHeading { get; set; } = string.Empty;
}
