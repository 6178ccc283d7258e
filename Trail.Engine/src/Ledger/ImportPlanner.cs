namespace Trail.Engine.Ledger;

/// <summary>Turns statement rows into postings, and a decision on a row into a rule for the next import.</summary>
public static class ImportPlanner
{
    /// <summary>
    /// One proposal per row, in the rows' order: a row whose key the ledger already carries is skipped, a row a
    /// recorded payment already covers too; a row the bank lumped from several records needs a split; an open
    /// bill it pays, or else a rule naming its text, books it as-is; any other row waits for an account, starting
    /// on the one the same payee was last booked to.
    /// </summary>
    public static ImportPlan Plan(IReadOnlyList<BankStatementRow> rows, ImportOptions options)
    {
        var into = options.IntoAccount;
        var booked = options.Existing.Select(p => p.ImportKey).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var keys = Statement.StatementRowKeys(rows);
        var matching = new BillMatchOptions { PaymentProviders = options.PaymentProviders };
        var proposals = new List<ImportProposal>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var key = keys[i];
            if (booked.Contains(key))
            {
                proposals.Add(new ImportProposal { Row = row, Key = key, Status = ProposalStatus.SkippedDuplicate });
                continue;
            }
            // A bill already marked paid from this account had its payment booked then.
            if (BillMatching.MatchPaidBill(row, options.Bills, into, paymentProviders: options.PaymentProviders) is { } paid)
            {
                proposals.Add(new ImportProposal
                {
                    Row = row, Key = key, Status = ProposalStatus.SkippedAlreadyRecorded,
                    CounterAccount = paid.Account, MatchedBy = MatchedBy.Bill,
                });
                continue;
            }
            if (row.BatchCount is > 1)
            {
                proposals.Add(new ImportProposal { Row = row, Key = key, Status = ProposalStatus.NeedsSplit, LegCount = row.BatchCount });
                continue;
            }

            var settles = BillMatching.MatchBillForRow(row, options.Bills, matching);
            // What the bill books: its own lines, or else one line for its account.
            IReadOnlyList<BillLine> lines = settles is null ? [] : settles.Bill.Lines.Count > 0 ? settles.Bill.Lines
                : settles.Bill.Account is { } billAccount ? [new BillLine(billAccount, -row.Amount)] : [];
            var rule = lines.Count == 0
                ? options.Rules.FirstOrDefault(r => r.Match.Length > 0 && row.Text.Contains(r.Match, StringComparison.OrdinalIgnoreCase))
                : null;
            if (lines.Count > 1)
            {
                // The bill's lines fill the open side one posting each.
                var open = PostingFor(row, key, into, into);
                proposals.Add(new ImportProposal
                {
                    Row = row, Key = key, Status = ProposalStatus.Ready, MatchedBy = MatchedBy.Bill, Settles = settles,
                    Legs = lines, Posting = open with { Debit = row.Amount < 0 ? null : into, Credit = row.Amount < 0 ? into : null },
                });
                continue;
            }

            int? counter = lines.Count == 1 ? lines[0].Account : rule?.Account;
            MatchedBy? by = lines.Count == 1 ? MatchedBy.Bill : rule is null ? null : MatchedBy.Rule;
            if (counter is { } account && account != into)
            {
                proposals.Add(new ImportProposal
                {
                    Row = row, Key = key, Status = ProposalStatus.Ready, Posting = PostingFor(row, key, into, account),
                    CounterAccount = account, MatchedBy = by, Settles = settles,
                });
                continue;
            }
            proposals.Add(new ImportProposal
            {
                Row = row, Key = key, Status = ProposalStatus.NeedsDecision, MatchedBy = by, Settles = settles,
                CounterAccount = counter ?? LastCounter(options.Existing, into, Statement.CounterpartyOf(row.Text)),
                SameAccount = counter == into,
            });
        }

        static bool Skipped(ImportProposal p) => p.Status is ProposalStatus.SkippedDuplicate
            or ProposalStatus.SkippedSettlementPair or ProposalStatus.SkippedAlreadyRecorded;
        var ready = proposals.Where(p => p.Status == ProposalStatus.Ready).ToList();
        var skipped = proposals.Count(Skipped);
        return new ImportPlan
        {
            Proposals = proposals,
            Ready = ready.Count,
            NeedsAttention = proposals.Count - ready.Count - skipped,
            Skipped = skipped,
            ReadyTotal = Balances.RoundCents(ready.Sum(p => p.Row.Amount)),
            Settled = proposals.Count(p => p.Settles is not null && !Skipped(p)),
        };
    }

    /// <summary>The other side of the latest posting on <paramref name="into"/> from the same payee, if any.</summary>
    private static int? LastCounter(IReadOnlyList<Posting> existing, int into, string payee) =>
        payee.Length == 0 ? null
        : existing.Where(p => (p.Debit == into) != (p.Credit == into)
                && string.Equals(Statement.CounterpartyOf(p.Text), payee, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .Select(p => p.Debit == into ? p.Credit : p.Debit)
            .LastOrDefault(other => other is not null);

    /// <summary>
    /// The posting that books <paramref name="row"/> between the account the statement is filed into and
    /// <paramref name="counter"/>: money that came in is debited to <paramref name="into"/>, money that went out
    /// credited to it. The amount is unsigned; <paramref name="key"/> marks it as imported.
    /// </summary>
    public static Posting PostingFor(BankStatementRow row, string key, int into, int counter) => new()
    {
        Date = row.Date,
        Debit = row.Amount < 0 ? counter : into,
        Credit = row.Amount < 0 ? into : counter,
        Amount = Balances.RoundCents(Math.Abs(row.Amount)),
        Currency = row.Currency,
        Text = row.Text,
        Reference = row.Reference,
        ImportKey = key,
    };

    /// <summary>The rule that books rows from the same payee as <paramref name="row"/> to <paramref name="account"/>.</summary>
    public static ImportRule RuleFrom(BankStatementRow row, int account) =>
        new(Statement.CounterpartyOf(row.Text), account, Learned: true);
}
