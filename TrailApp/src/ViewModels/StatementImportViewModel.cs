/*
 * Drives the statement import sheet. Open fills the account lists from a ledger and resets the
 * sheet; picking a file decodes it and runs PreviewAsync. PreviewAsync parses the file with the
 * chosen profile, reloads the ledger and bills from the database, asks ImportPlanner for proposals
 * and turns each one into a row. ImportAsync walks those rows to write postings, fill counter
 * amounts and mark bills paid, then archives the file, saves learned rules and the account's
 * profile, calls the host back and previews again. The fields text, rows, bills and ledger carry
 * what the last preview read into Split, ImportAsync and Archive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Imports a bank's statement file into the account that was selected when the sheet was opened.
/// </summary>
public partial class StatementImportViewModel : ViewModelBase
{
    /// <summary>
    /// Awaited after a successful import and before the re-preview.
    /// </summary>
    private readonly Func<Task> imported;
    /// <summary>
    /// Used only by Split, which hands it PreviewAsync as the callback so rows are planned again
    /// once a split is saved.
    /// </summary>
    private readonly PostingSheetViewModel sheet;

    public StatementImportViewModel(Func<Task> imported, PostingSheetViewModel sheet)
    {
        this.imported = imported;
        this.sheet = sheet;
        // Built once; OnIntoChanged finds entries here by profile Id.
        Profiles = Statement.Profiles.Select(p => new ProfileChoice(p)).ToList();
    }

    public ObservableCollection<ImportRowViewModel> Rows { get; } = [];

    /// <summary>Accounts the import can land in.</summary>
    public ObservableCollection<AccountChoice> IntoChoices { get; } = [];

    /// <summary>Accounts the other side of a row can be: every open one.</summary>
    public ObservableCollection<AccountChoice> Accounts { get; } = [];

    public IReadOnlyList<ProfileChoice> Profiles { get; }

    /// <summary>Opens the system picker. Injected by the host so the sheet does not touch the platform; the app's own picker otherwise.</summary>
    public Services.IFolderPicker? Picker { get => field ?? AppServices.Picker; set; }

    [ObservableProperty] public partial bool IsOpen { get; set; }
    [ObservableProperty] public partial string File { get; set; } = "";

    [ObservableProperty] public partial AccountChoice? Into { get; set; }

    /// <summary>Changing the account changes which profile the file is read with.</summary>
    partial void OnIntoChanged(AccountChoice? value)
    {
        // Looks up the profile remembered for this account number, which ImportAsync stores. If
        // none is stored or its Id is unknown, a liability falls back to "card-account" and
        // anything else to "swiss-ebanking". A null value also gets "swiss-ebanking". If neither
        // Id exists, Profile becomes null and PreviewAsync does nothing.
        var remembered = value is null ? null
            : AppSettings.Load().StatementProfiles.GetValueOrDefault(value.Account.Number);
        Profile = Profiles.FirstOrDefault(p => p.Profile.Id == remembered)
            ?? Profiles.FirstOrDefault(p => p.Profile.Id
                == (value?.Account.Kind == AccountKind.Liability ? "card-account" : "swiss-ebanking"));
    }

    [ObservableProperty] public partial ProfileChoice? Profile { get; set; }

    [ObservableProperty] public partial string Summary { get; set; } = "";
    [ObservableProperty] public partial string Warning { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial bool CanImport { get; set; }

    // What the last preview read, kept for importing and archiving.
    private string text = "";
    /// <summary>
    /// Rows kept after AcceptedRows; Archive takes the file's date range from them.
    /// </summary>
    private IReadOnlyList<BankStatementRow> rows = [];
    /// <summary>
    /// Keyed by title from BillsForImport; ImportAsync uses it to find the stored bill a proposal
    /// settles.
    /// </summary>
    private IReadOnlyDictionary<string, Stored<Bill>> bills = new Dictionary<string, Stored<Bill>>();
    /// <summary>
    /// Set by Open and replaced by every preview; Split dereferences it without a check.
    /// </summary>
    private LedgerData? ledger;

    /// <summary>
    /// Bills by title, for pairing with the statement line that pays them. Where two bills share a title
    /// the first wins.
    /// </summary>
    internal static IReadOnlyDictionary<string, Stored<Bill>> BillsForImport(IEnumerable<Stored<Bill>> bills) {
        // The window runs from the first of the current month to one month after today. For
        // example, if today is the 20th, a bill paid on the 3rd counts, one paid on the 28th of
        // last month does not, and one paid on the 20th of next month still counts.
        var today = DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Keeps only bills with a positive amount and a parseable paid date inside that window.
        // Titles are grouped ordinally, so titles differing only in case stay separate keys.
        return bills.Where(b => b.Record.Amount > 0
                             && b.Record.PaidDate is not null
                             && DateOnly.TryParseExact(b.Record.PaidDate, "yyyy-MM-dd", out var paid)
                             && paid >= new DateOnly(today.Year, today.Month, 1)
                             && paid <= today.AddMonths(1))
            .GroupBy(b => b.Record.Title, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    public void Open(LedgerData ledger, Account? selected)
    {
        this.ledger = ledger;
        IntoChoices.Clear();
        // Only open asset and liability accounts can receive the import, while any open account
        // can be a counter side.
        foreach (var a in ledger.Accounts.Where(a => a.Kind is AccountKind.Asset or AccountKind.Liability && a.Closed is null))
            IntoChoices.Add(new AccountChoice(a));
        Accounts.Clear();
        foreach (var a in ledger.Accounts.Where(a => a.Closed is null)) Accounts.Add(new AccountChoice(a));
        // Setting Into runs OnIntoChanged, which picks the profile. A selected account that is not
        // offered falls back to the first choice.
        Into = IntoChoices.FirstOrDefault(a => a.Account.Number == selected?.Number) ?? IntoChoices.FirstOrDefault();
        // Clears the previous import's message along with the file and preview.
        Warning = Message = Summary = File = "";
        text = "";
        rows = [];
        Rows.Clear();
        CanImport = false;
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        // With no injected picker and no app picker, the command does nothing.
        if (Picker is null) return;
        var picked = await Picker.PickFileAsync(Loc.T("statement.pickTitle"), "*.csv");
        // A cancelled pick returns null and leaves the current file and preview as they are.
        if (picked is not null)
        {
            File = picked;
            await PreviewAsync();
        }
    }

    /// <summary>
    /// Reads the chosen file with the chosen profile and plans every row against the ledger as it
    /// stands now: what books as it is, what needs a decision, what is booked already.
    /// </summary>
    private async Task PreviewAsync()
    {
        Rows.Clear();
        CanImport = false;
        Summary = Warning = "";
        // Without an account, a profile or a file name, the sheet keeps an empty row list and
        // import stays disabled.
        if (Into is null || Profile is null || File.Trim().Length == 0) return;
        // Only IO, access and argument errors are caught here; any other exception propagates. On
        // failure, text and rows are emptied so Archive skips.
        try { text = Decode(await System.IO.File.ReadAllBytesAsync(File.Trim())); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Message = Loc.T("statement.failed", ex.Message);
            Problems.Log(ex);
            text = "";
            rows = [];
            return;
        }
        var parsed = Statement.ParseStatement(text, Profile.Profile);
        rows = Statement.AcceptedRows(parsed, Profile.Profile);
        IReadOnlyList<Stored<Bill>> stored;
        // The ledger and bills are reloaded on every preview, so a plan made after an import sees
        // the postings just written.
        await using (var db = AppServices.OpenDb())
        {
            ledger = await Stores.LedgerAsync(db);
            stored = await Stores.BillsAsync(db);
        }
        bills = BillsForImport(stored);
        var plan = ImportPlanner.Plan(rows, new ImportOptions
        {
            IntoAccount = Into.Account.Number,
            Accounts = ledger.Accounts,
            Rules = [.. AppSettings.Load().ImportRules.Select(r => new ImportRule(r.Match, r.Account, Learned: true))],
            Existing = ledger.Postings,
            Bills = [.. bills.Values.Select(b => b.Record.ToBillForMatching())],
        });
        var names = Chart.AccountsByNumber(ledger.Accounts);
        foreach (var proposal in plan.Proposals) Rows.Add(RowFor(proposal, names));
        Summary = Loc.T("statement.summary", plan.Ready, plan.NeedsAttention, plan.Skipped, Formats.Money(plan.ReadyTotal));
        // Parse problems win over the no-rows notice, and at most five problem lines are listed.
        Warning = parsed.Problems.Count > 0
            ? Loc.T("statement.problems", parsed.Problems.Count, string.Join(", ", parsed.Problems.Take(5).Select(p => p.Line)))
            : rows.Count == 0 ? Loc.T("statement.noRows") : "";
        // Skipped rows alone do not enable import.
        CanImport = plan.Ready > 0 || plan.NeedsAttention > 0;
    }

    private ImportRowViewModel RowFor(ImportProposal proposal, IReadOnlyDictionary<int, Account> names)
    {
        // An account missing from the chart shows as its bare number in the UI culture.
        string Name(int number) => names.TryGetValue(number, out var a)
            ? $"{number} {Titles.Of(a)}" : number.ToString(Loc.Culture);

        var detail = new List<string>();
        // Split legs take precedence over a single counter account.
        if (proposal.Legs.Count > 0)
            detail.Add(string.Join(" + ", proposal.Legs.Select(l => Name(l.Account) + " " + Formats.Money(l.Amount))));
        else if (proposal.CounterAccount is { } counter)
            detail.Add(Name(counter));
        if (proposal.MatchedBy is { } by) detail.Add(Loc.T("matchedBy." + by));
        // AlsoFits counts further bills the line could settle, and the text changes when there are
        // any.
        if (proposal.Settles is { } due)
            detail.Add(due.AlsoFits.Count == 0
                ? Loc.T("statement.bill", due.Bill.Title)
                : Loc.T("statement.bills", due.Bill.Title, due.AlsoFits.Count));
        if (proposal.SameAccount) detail.Add(Loc.T("statement.sameAccount"));
        if (proposal.LegCount is { } n) detail.Add(Loc.T("statement.legCount", n));
        if (proposal.MirrorOf is { } m) detail.Add(Loc.T("statement.mirror", Formats.Date(m.Date), Formats.PlainLinks(m.Text)));
        // Matches only when a counter amount is present.
        if (proposal.Completes is { CounterAmount: { } counterAmount } c)
            detail.Add(Loc.T("statement.completes", Formats.Money(counterAmount, c.CounterCurrency)));

        var row = new ImportRowViewModel(proposal,
            Formats.DayShort(proposal.Row.Date), Formats.Money(proposal.Row.Amount), Loc.T("importStatus." + proposal.Status),
            string.Join(" · ", detail), Accounts);

        // A row that needs a decision starts on the account the planner suggested.
        if (proposal.Status == ProposalStatus.NeedsDecision
            && proposal.CounterAccount is { } hint && !proposal.SameAccount)
            row.Account = Accounts.FirstOrDefault(a => a.Account.Number == hint);

        return row;
    }

    [RelayCommand]
    private void Split(ImportRowViewModel? row)
    {
        if (row is null || Into is null) return;
        var line = row.Proposal.Row;
        // The amount is passed as an absolute value with its sign as a flag. A missing leg count
        // defaults to two legs.
        sheet.OpenSplitForImport(ledger!, line.Date, Math.Abs(line.Amount), Into.Account.Number,
                                 line.Amount < 0, line.Text, row.Proposal.Key,
                                 row.Proposal.LegCount ?? 2, PreviewAsync);
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (Into is null) return;
        var into = Into.Account.Number;
        var written = 0;
        var settled = 0;
        var learned = new List<SavedImportRule>();
        await using (var db = AppServices.OpenDb())
        {
            // Without a writer, nothing is written, archived or saved to settings.
            if (AppServices.WriterFor(db) is not { } writer) return;
            foreach (var row in Rows)
            {
                var proposal = row.Proposal;
                IReadOnlyList<Posting> parts;
                if (proposal.Status == ProposalStatus.Ready && proposal.Posting is { } ready)
                {
                    // A ready split row becomes one posting per leg, and a plain ready row becomes
                    // its planned posting.
                    parts = proposal.Legs.Count > 0 ? LegsOf(proposal, ready) : [ready];
                }
                else if (proposal.Status == ProposalStatus.NeedsDecision && row.Account is { } choice
                    && choice.Account.Number != into)
                {
                    // A row decided on the import account itself falls to the skip branch below.
                    parts = [ImportPlanner.PostingFor(proposal.Row, proposal.Key, into, choice.Account.Number)];
                    if (row.Remember)
                    {
                        var rule = ImportPlanner.RuleFrom(proposal.Row, choice.Account.Number);
                        // One rule per phrase: the new one decides.
                        learned.RemoveAll(r => string.Equals(r.Match, rule.Match, StringComparison.OrdinalIgnoreCase));
                        learned.Add(new SavedImportRule(rule.Match, rule.Account));
                    }
                }
                else
                {
                    // Skipped rows and undecided rows land here. Only a proposal that completes an
                    // existing posting with a Uid causes a write, and that write edits the posting
                    // rather than adding one.
                    if (proposal.Completes is { Uid: { } receipt } receiptLine)
                    {
                        // The debit already happened and stays; it only gets the bank's counter amount.
                        await writer.EditAsync("posting", receipt, new Dictionary<string, JsonElement>
                        {
                            ["counterAmount"] = Json(receiptLine.CounterAmount),
                            ["counterCurrency"] = Json(receiptLine.CounterCurrency),
                        });
                        written++;
                    }
                    continue;
                }

                // All parts of one row share one entry id, and written counts rows rather than
                // postings.
                var entry = Guid.CreateVersion7();
                foreach (var part in parts)
                    await writer.AddAsync("posting", Writes.PostingFields(part, entry));
                written++;

                if (proposal.Settles?.Bill.Title is { } title && bills.TryGetValue(title, out var stored)
                    && stored.Record.PaidDate is null)
                {
                    await writer.EditAsync("bill", stored.Uid, new Dictionary<string, JsonElement>
                    {
                        ["paidDate"] = Json(proposal.Row.Date),
                        ["paidFrom"] = Json(into),
                    });
                    settled++;
                }
            }
        }

        // Runs after the database is closed and uses the text and rows from the preview that built
        // these rows.
        Archive();

        var profile = Profile?.Profile.Id ?? "swiss-ebanking";
        AppSettings.Update(s =>
        {
            foreach (var rule in learned)
            {
                // A learned rule replaces any saved rule with the same phrase, ignoring case. A
                // rule with an empty phrase removes the matching rules but is not added itself.
                s.ImportRules.RemoveAll(r => string.Equals(r.Match, rule.Match, StringComparison.OrdinalIgnoreCase));
                if (rule.Match.Length > 0) s.ImportRules.Add(rule);
            }
            // Lets OnIntoChanged pick this profile the next time this account is chosen.
            s.StatementProfiles[into] = profile;
        });

        await imported();
        // Rebuilds the rows against the updated ledger. Message is set afterwards because
        // PreviewAsync only writes it on a read failure.
        await PreviewAsync();
        Message = settled > 0 ? Loc.T("statement.writtenSettled", written, settled) : Loc.T("statement.written", written);
        // The sheet stays open while any row still needs a split or an account.
        if (!Rows.Any(r => r.NeedsSplit || r.NeedsAccount)) IsOpen = false;
    }

    /// <summary>
    /// One posting per leg of a split row: the leg's account fills the open side, its note the text, and the
    /// row's own text is kept as what it splits.
    /// </summary>
    private static IReadOnlyList<Posting> LegsOf(ImportProposal proposal, Posting ready)
        => proposal.Legs.Select(leg => ready with
        {
            Debit = ready.Debit ?? leg.Account,
            Credit = ready.Credit ?? leg.Account,
            Amount = leg.Amount,
            Text = leg.Note.Length > 0 ? leg.Note : ready.Text,
            SplitOf = ready.Text,
        }).ToList();

    /// <summary>
    /// Keeps a copy of the file read, in a folder per account, named by the dates it covers.
    /// </summary>
    private void Archive()
    {
        // Nothing is archived when no file was read or no rows were accepted.
        if (text.Length == 0 || Into is null || rows.Count == 0) return;
        var folder = Path.Combine(AppServices.AppFolder, "statements", Into.Account.Number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        // Dates are ordered as strings, so the first and last name the covered range. The UTC
        // timestamp keeps two imports of the same range from overwriting each other.
        var dates = rows.Select(r => r.Date).Order(StringComparer.Ordinal).ToList();
        System.IO.File.WriteAllText(Path.Combine(folder,
            $"{dates[0]}_{dates[^1]}_{DateTime.UtcNow:yyyyMMddHHmmss}.csv"), text);
    }

    /// <summary>
    /// UTF-8 where the bytes are valid UTF-8, Latin-1 where they are not.
    /// </summary>
    internal static string Decode(byte[] bytes)
    {
        try
        {
            // The strict decoder throws on any invalid byte, for example a lone 0xE9. A leading
            // byte-order mark is trimmed only on this path.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback cannot fail.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Uses the serializer's default options.
    /// </summary>
    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
}
