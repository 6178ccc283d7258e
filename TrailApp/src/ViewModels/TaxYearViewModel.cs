using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// The open account's tax year: its preparation on one
/// screen, account by account. The accounts are listed as the statements
/// are—an account is in the year when a statement saved for it has a
/// year number. An account marked as not needed is listed apart, among
/// those left out. Each, and the file's own, can carry the year's papers,
/// and an account whose statement another one covers shows that
/// statement's papers; the note beside it names the account whose
/// statement holds.
public partial class TaxYearViewModel : ObservableObject
{
    [ObservableProperty]
    public partial int Year { get; set; }

    [ObservableProperty]
    public partial string Heading { get; set; } = "";

    [ObservableProperty]
    public partial string Summary { get; set; } = "";

    [ObservableProperty]
    public partial bool HasLeftOut { get; set; }

    [ObservableProperty]
    public partial string Message { get; set; } = "";

    public ObservableCollection<TaxAccountRow> Accounts { get; } = [];

    public ObservableCollection<TaxAccountRow> LeftOut { get; } = [];

    public ObservableCollection<TaxPartList> Parts { get; } = [];

    public void Show(
        int year,
        IReadOnlyList<Account> accounts,
        IReadOnlyList<Posting> postings,
        IReadOnlyDictionary<string, StoredStatement> statements,
        IReadOnlyDictionary<int, IReadOnlyDictionary<TaxPart, IReadOnlyList<string>>> own,
        bool canEdit,
        Func<Task> changed,
        Action<int> open)
    {
        Year = year;
        Heading = Loc.T("taxes.heading", year);
        Accounts.Clear();
        LeftOut.Clear();
        Parts.Clear();
        Message = "";
        // Statement keys read "number/about"; only those whose part after the slash is four plain
        // digits count as a year, so "7/2024" gives year 2024 and a key like "7/2024-1" is passed
        // over.
        foreach (TaxLine line in TaxChecklist.Lines(accounts, postings, year, AppServices.Today, number => [..statements
            .Where(s => s.Key.StartsWith(number.ToString(CultureInfo.InvariantCulture) + "/", StringComparison.Ordinal))
            .Select(s => (About: s.Key[(s.Key.IndexOf('/') + 1)..], Data: s.Value))
            .Where(s => s.About.Length == 4 && int.TryParse(s.About, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(s => new StatementYear(int.Parse(s.About, CultureInfo.InvariantCulture), s.Data.Paths.Count > 0, s.Data.CoveredBySet, s.Data.CoveredBy, s.Data.NotNeededSet, s.Data.NotNeeded))]))
        {
            // An account whose own statement has papers shows them; otherwise the papers of the
            // covering account's statement for the same year are shown, and with neither the list
            // is empty.
            IReadOnlyList<string> paths = line.HasDocuments ? StatementsOf(line.Account.Number)
                : line.CoveredBy is int other ? StatementsOf(other) : [];
            var row = new TaxAccountRow(line, year,
                line.CoveredBy is int cover ? CoveredLabel(cover) : null, paths,
                canEdit, changed, open);
            (line.NotNeeded ? LeftOut : Accounts).Add(row);
        }
        HasLeftOut = LeftOut.Count > 0;
        int missing = Accounts.Count(a => a.IsMissing);
        // A year not yet over records as the agency is getting the papers.
        bool running = string.CompareOrdinal(TaxYears.About(year), AppServices.Today[..4]) >= 0;
        // With no listed accounts the summary says so first; a running year reports how many are
        // there, and a finished one reports what is missing or that all are complete.
        Summary = Accounts.Count == 0 ? Loc.T("taxes.none")
            : running ? Loc.T("taxes.running", Accounts.Count(a => a.IsThere), Accounts.Count)
            : missing > 0 ? Loc.T("taxes.missing", missing, Accounts.Count)
            : Loc.T("taxes.complete", Accounts.Count);
        // A year with no record of its own still lists every part, each with no documents.
        IReadOnlyDictionary<TaxPart, IReadOnlyList<string>>? file = own.GetValueOrDefault(year);
        foreach (TaxPart part in TaxYears.Parts)
        {
            Parts.Add(new TaxPartList(year, part, file?.GetValueOrDefault(part) ?? [], canEdit, changed,
                message => Message = message));
        }

        IReadOnlyList<string> StatementsOf(int number) =>
            statements.GetValueOrDefault(AccountStatements.About(number, year))?.Paths ?? [];

        // A covering account not among those given is named by its number alone.
        string CoveredLabel(int number) =>
            accounts.FirstOrDefault(a => a.Number == number) is { } account
                ? account.Number.ToString(Loc.Culture) + " " + Titles.Of(account)
                : number.ToString(Loc.Culture);
    }
}
