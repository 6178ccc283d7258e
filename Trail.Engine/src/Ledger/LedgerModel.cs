/*
 * Models ledger postings and journals, loads them with accounts from a seed folder, and checks
 * user-entered postings. LedgerData.From reads the account and journal records and orders accounts
 * by number. At construction, LedgerData flattens the postings of every journal into one list.
 * PostingDraft holds unchecked input: Problems checks it against the chart of accounts, and
 * ToPosting builds a Posting with a rounded amount and a normalized currency and text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Trail.Engine.Ledger;

/// <summary>Eine Buchung: Datum, Soll- und Habenkonto, Betrag und Beschreibung.</summary>
public record Posting
{
    public required string Date { get; init; }
    public int? Debit { get; init; }
    public int? Credit { get; init; }
    public required decimal Amount { get; init; }
    public string? Currency { get; init; }
    public string Text { get; init; } = "";
    public string? Reference { get; init; }
    public decimal? CounterAmount { get; init; }
    public string? CounterCurrency { get; init; }
    public int Line { get; init; }
    public int EntryLine { get; init; }
    public string? SplitOf { get; init; }
    public string? ImportKey { get; init; }

    /// <summary>
    /// JsonIgnore keeps Uid and Entry out of JSON, so they are neither read nor written there.
    /// </summary>
    [JsonIgnore]
    public Guid? Uid { get; init; }

    [JsonIgnore]
    public Guid? Entry { get; init; }
}

/// <summary>Ein Journal mit Titel und seinen Buchungen.</summary>
public record Journal(string Path, string Title, IReadOnlyList<Posting> Postings);

/// <summary>Die Ledger-Daten: Konten und Journale.</summary>
public record LedgerData(IReadOnlyList<Account> Accounts, IReadOnlyList<Journal> Journals)
{
    /// <summary>Alle Buchungen aller Journale.</summary>
    public IReadOnlyList<Posting> Postings { get; } = Journals.SelectMany(journal => journal.Postings).ToList();

    public static LedgerData From(Seed.SeedFolder folder)
    {
        // GetProperty throws if a record has no "account" property, and a null result raises a
        // SeedException that names the record's path.
        var accounts = folder.Family("nodatrail", "account")
            .Select(entry => entry.Record.GetProperty("account").Deserialize<Account>(Seed.SeedFolder.Json)
                ?? throw new Seed.SeedException($"{entry.Path}: account record is empty."))
            .OrderBy(account => account.Number)
            .ToList();
        // A null title becomes "" and null postings become an empty list, but a missing property
        // still throws from GetProperty.
        var journals = folder.Family("nodatrail", "journal")
            .Select(entry => new Journal(entry.Path, entry.Record.GetProperty("title").GetString() ?? "",
                entry.Record.GetProperty("postings").Deserialize<List<Posting>>(Seed.SeedFolder.Json) ?? []))
            .ToList();
        return new LedgerData(accounts, journals);
    }
}

/// <summary>Eine erfasste, noch nicht geprüfte Buchung.</summary>
public record PostingDraft(string Date, int? Debit, int? Credit, decimal? Amount,
    string? Currency, string Text)
{
    public IReadOnlyList<PostingProblem> Problems(IReadOnlyCollection<Account> chart)
    {
        var problems = new List<PostingProblem>();
        // The date must match the exact pattern: a four-digit year, a two-digit month and a
        // two-digit day.
        if (!DateOnly.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            problems.Add(PostingProblem.NoDate);
        // This check flags a null amount as well as a zero or negative one.
        if (Amount is not > 0m)
            problems.Add(PostingProblem.NoAmount);
        // The check only runs when Debit is set, so two missing accounts are not reported as
        // SameAccount; the checks below report them instead.
        if (Debit is not null && Debit == Credit)
            problems.Add(PostingProblem.SameAccount);
        // A null account and an account missing from the chart are both reported, and an empty
        // chart flags every account.
        if (Debit is null || chart.All(account => account.Number != Debit))
            problems.Add(PostingProblem.UnknownDebit);
        if (Credit is null || chart.All(account => account.Number != Credit))
            problems.Add(PostingProblem.UnknownCredit);
        return problems;
    }

    /// <summary>
    /// The method does no checks itself: a null Amount becomes 0 before rounding, and a currency
    /// that is only whitespace becomes null.
    /// </summary>
    public Posting ToPosting() => new()
    {
        Date = Date,
        Debit = Debit,
        Credit = Credit,
        Amount = Balances.RoundCents(Amount ?? 0m),
        Currency = string.IsNullOrWhiteSpace(Currency) ? null : Currency.Trim().ToUpperInvariant(),
        Text = Text.Trim(),
    };

    /// <summary>
    /// This takes the first seven characters, the year and month of a valid date, and throws on a
    /// string shorter than seven characters.
    /// </summary>
    public string JournalTitle => Date.Substring(0, 7);
}
