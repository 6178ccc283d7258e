/*
 * Holds the state the ledger screens share, and moves the saved budget years out to and back in
 * from an Excel workbook. Export builds a workbook from the saved budgets, labels rows with the
 * chart's account titles, and hands the bytes to the picker's save dialog. Import reads a picked
 * .xlsx, parses it into budget years, and writes them through an all-or-nothing run in the home
 * currency. It then reloads the views. Both commands clear BudgetMessage first and report their
 * outcome there.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Engine.Text;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class LedgerViewModel : ViewModelBase
{
    /// <summary>
    /// The loaded chart and postings; export takes its account titles from here.
    /// </summary>
    private LedgerData _ledger = new([], []);

    private IReadOnlyDictionary<Guid, IReadOnlyList<string>> _receipts = new Dictionary<Guid, IReadOnlyList<string>>();

    private IReadOnlyDictionary<Guid, PaidBooking> _paid = new Dictionary<Guid, PaidBooking>();

    /// <summary>
    /// Keys match with the ordinal comparer, so they are case-sensitive.
    /// </summary>
    private Dictionary<string, StoredStatement> _statements = new(StringComparer.Ordinal);

    public ObservableCollection<StatementMonth> StatementMonths { get; } = new();

    public ObservableCollection<StatementYearRow> StatementYears { get; } = new();

    // The budget booked: the saved years, the home currency the arithmetic stays in, and the rates it turns with.
    private IReadOnlyList<StoredBudget> _budgets = [];
    /// <summary>
    /// The home currency, handed to the budget import as the currency its amounts are booked in.
    /// </summary>
    private string _home = "CHF";
    private IReadOnlyList<ExchangeRate> _rates = [];
    private IReadOnlyDictionary<string, decimal> _rateTable = new Dictionary<string, decimal>();

    public ObservableCollection<ChartSection> Sections { get; } = new();
    public ObservableCollection<AccountChoice> AccountChoices { get; } = new();
    public ObservableCollection<StatementLine> StatementLines { get; } = new();
    public ObservableCollection<ReportLine> IncomeLines { get; } = new();
    public ObservableCollection<ReportLine> BalanceLines { get; } = new();
    public ObservableCollection<BudgetRow> BudgetRows { get; } = new();
    public ObservableCollection<BudgetMonth> BudgetMonths { get; } = new();
    public ObservableCollection<BudgetMeasureLine> MeasureLines { get; } = new();

    public NoteTextViewModel AccountNote { get; } = new();

    /// <summary>
    /// The first day of today's month, used in the constructor as the starting Anchor.
    /// </summary>
    private System.DateOnly _monthStart = FirstOfMonth(AppServices.Today);
    private string _textA = "";
    private string _textB = "";
    private string _textC = "";
    private string _textD = "";
    private string _textE = "";
    private string _textF = "";
    private string _textG = "";
    private string _textH = "";
    private string _textI = "";
    private string _textJ = "";
    private string _textK = "";
    private string _textL = "";
    private string _textM = "";
    private string _textN = "";
    private string _textO = "";
    private string _textP = "";
    private string _textQ = "";
    private string _textR = "";
    private bool _flag = true;
    private string _textS = "";
    private string _textT = "";
    private string _textU = "";
    private string _textV = "";
    private string _textW = "";

    /// <summary>
    /// The toolkit generates the bound BudgetMessage property from this field; both budget commands
    /// report through it.
    /// </summary>
    [ObservableProperty] private string budgetMessage = "";

    public ShoppingListsViewModel ShoppingLists { get; } = new();

    public RetirementViewModel Retirement { get; } = new();
    public TaxYearViewModel Taxes { get; } = new();

    private IReadOnlyDictionary<int, IReadOnlyDictionary<TaxPart, IReadOnlyList<string>>> _taxYears =
        new Dictionary<int, IReadOnlyDictionary<TaxPart, IReadOnlyList<string>>>();
    private LedgerTab _shoppingTab = LedgerTab.ShoppingLists;
    /// <summary>
    /// The toolkit generates ExportBudgetCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task ExportBudgetAsync()
    {
        // Cleared up front, so a retry never shows the previous outcome.
        BudgetMessage = "";
        var picker = AppServices.Picker;
        // Without a picker nothing happens, and the message stays empty.
        if (picker == null)
        {
            return;
        }

        byte[] bytes;
        string path;
        try
        {
            // German output only for a "de" culture; any other language takes the other branch of
            // the writer.
            var german = Loc.Culture.TwoLetterISOLanguageName == "de";
            // The chart's own names, so a row is legible.
            var names = _ledger.Accounts.ToDictionary(a => a.Number, Titles.Of);
            var book = BudgetWorkbook.From(_budgets.Select(b => b.Budget));
            // The workbook is written on the thread pool, off the UI thread; a number missing from
            // the chart gets a null title.
            bytes = await Task.Run(() => BudgetWorkbook.Write(book, german, n => names.GetValueOrDefault(n)));

            path = await picker.SaveFileAsync(Loc.T("budget.export.title"), Loc.T("budget.export.file"), bytes, SaveKind.Xlsx);
            // A null path means the save dialog was cancelled, so no message is shown.
            if (path == null)
            {
                return;
            }

            // Reports the path, the number of years, and the lines summed over all years; two
            // years of 30 and 25 lines report 2 and 55.
            BudgetMessage = Loc.T("budget.export.done", path, book.Years.Count, book.Years.Sum(y => y.Lines.Count));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Picking or writing the file failed: say so, rather than losing the click.
            Problems.Log(error);
            BudgetMessage = Loc.T("budget.export.failed", error.Message);
        }
    }

    public LedgerViewModel()
    {
        // Every sub-view model gets ReloadAsync, so its own saves refresh the whole ledger; the
        // statement import also shares this posting sheet.
        Sheet = new PostingSheetViewModel(ReloadAsync)
        {
            OpenTripPath = path => OpenTrip?.Invoke(path),
        };
        Openings = new OpeningBalancesViewModel(ReloadAsync);
        Import = new StatementImportViewModel(ReloadAsync, Sheet);
        Money = new MoneyViewModel(ReloadAsync);

        // A shopping list draft opens as a purchase in the money view.
        ShoppingLists.OpenPurchase = draft => Money.OpenPurchaseFrom(draft);
        BudgetEditor = new BudgetEditorViewModel(ReloadAsync);
        ChartImport = new ChartImportViewModel(ReloadAsync);
        AccountSheet = new AccountSheetViewModel(ReloadAsync);
        // The statements open on the month that holds today.
        Anchor = _monthStart;
    }

    public AccountSheetViewModel AccountSheet { get; }

    /// <summary>
    /// The toolkit generates ImportBudgetCommand; the import runs only when editing is allowed.
    /// </summary>
    [RelayCommand]
    private async Task ImportBudgetAsync()
    {
        // Cleared up front as well, so the retry after a failed import never shows the old outcome.
        BudgetMessage = "";
        var picker = AppServices.Picker;
        if (!CanEdit || picker == null)
        {
            return;
        }

        var path = await picker.PickFileAsync(Loc.T("budget.import.pick"), "*.xlsx");
        if (path == null)
        {
            return;
        }

        BudgetMessage = Loc.T("budget.import.reading");
        // Starts as true, so a failure before the writer is known reports as a whole failure.
        var whole = true;
        try
        {
            IReadOnlyList<(string, IReadOnlyList<IReadOnlyList<object>>)> sheets;
            await using (var stream = File.OpenRead(path))
            {
                // The stream is read on the thread pool and disposed once the sheets are in
                // memory, before parsing.
                sheets = await Task.Run(() => Xlsx.Read(stream));
            }

            var book = BudgetWorkbook.Read(sheets);
            if (book == null)
            {
                // The file is not a book of budget years.
                BudgetMessage = Loc.T("budget.import.none");
                return;
            }

            // One database context per import, disposed when the method ends.
            await using var db = AppServices.OpenDb();
            var writer = AppServices.WriterFor(db);
            if (writer == null)
            {
                // With no writer the method returns before the reload, and the reading message
                // stays on screen.
                return;
            }

            // Whether this writer rolls back everything on failure; it decides which failure text
            // is shown.
            whole = AllOrNothing.Whole(writer);
            var result = await AllOrNothing.RunAsync(db, writer, () => BudgetImport.ImportAsync(writer, db, book, _home));
            // Only the non-empty parts are joined, so missing parts leave no double spaces.
            BudgetMessage = string.Join(" ", new[]
            {
                Loc.T("budget.import.done", result.YearsAdded, result.YearsChanged, result.YearsKept, result.LinesAdded, result.LinesChanged, result.LinesRemoved),
                result.LeftOut.Count > 0 ? Loc.T("budget.import.leftOut", string.Join(", ", result.LeftOut)) : "",
                Skipped(result.Skipped),
            }.Where(m => m.Length > 0));
        }
        catch (Exception error)
        {
            // The bottom of the chain is all that knows what actually went wrong.
            Problems.Log(error);
            // Walks to the innermost exception, whose message names the actual cause.
            var inner = error; while (inner.InnerException != null) { inner = inner.InnerException; }
            BudgetMessage = whole ? Loc.T("budget.import.failed", inner.Message) : Loc.T("budget.import.failedPart", inner.Message);
        }

        // Whatever stayed in is what the views now show.
        await ReloadAsync();
    }

    /// <summary>The lines the import skipped, appended to the outcome line when there are any.</summary>
    private static string Skipped(IReadOnlyList<BudgetSkip> skipped) =>
        skipped.Count == 0 ? "" : Loc.T("budget.import.skipped",
            string.Join("; ", skipped.OrderBy(s => s.Sheet, StringComparer.Ordinal).ThenBy(s => s.Row).Take(10).Select(s => Loc.T("budget.import.row", s.Sheet, s.Row, Loc.T($"budget.import.trouble.{s.Trouble}")))))
            + (skipped.Count > 10 ? " " + Loc.T("budget.import.more", skipped.Count - 10) : "");
}
