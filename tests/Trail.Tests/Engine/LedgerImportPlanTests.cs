/*
 * Checks how ImportPlanner.Plan turns accepted statement rows into proposals. A row that a rule
 * matches is ready to book. A row whose import key already appears among the existing postings is
 * skipped. A payee that was booked before gets its last counter account offered but still needs a
 * decision. An open bill that matches a payment settles it. The plan's counters and ReadyTotal
 * summarise the proposal statuses.
 */
using Trail.Engine.Ledger;
using Xunit;

namespace Trail.Tests.Engine;

public class LedgerImportPlanTests
{
    /// <summary>
    /// Builds an accepted CHF row whose date comes from the line number, so only single-digit lines
    /// give a real day. RawText is the same as Text.
    /// </summary>
    static BankStatementRow Row(int line, string text, decimal amount, string? reference = null) => new()
    {
        Line = line, Date = "2024-03-0" + line, Text = text, RawText = text, Amount = amount, Currency = "CHF",
        Reference = reference, Accepted = true,
    };

    [Fact]
    public void RulesBookKnownRowsSkipImportedOnesAndLeaveTheRestForADecision()
    {
        // Each row is aimed at one outcome: row 1 hits the rule, row 2 carries reference 12345,
        // and row 3 names a payee that was booked before.
        BankStatementRow[] rows =
        [
            Row(1, "Migros Mitteilung: Einkauf", -45.50m),
            Row(2, "Employer AG", 1000m, reference: "12345"),
            Row(3, "Garage Muster", -80m),
        ];
        // The existing posting with ImportKey "ref:12345" is the same key that row 2's reference
        // produces, which is why row 2 is skipped. The January garage posting is what supplies row
        // 3's suggested account.
        var plan = ImportPlanner.Plan(rows, new ImportOptions
        {
            IntoAccount = 1020, Accounts = [],
            Rules = [new ImportRule("migros", 4000)],
            Existing =
            [
                new Posting { Date = "2024-03-02", Debit = 1020, Credit = 3000, Amount = 1000m, ImportKey = "ref:12345" },
                new Posting { Date = "2024-01-10", Debit = 6200, Credit = 1020, Amount = 75m, Text = "Garage Muster" },
            ],
        });

        // Proposals keep the order of the input rows, so index 0 is the rule row and index 2 is
        // the unknown payee.
        Assert.Equal([ProposalStatus.Ready, ProposalStatus.SkippedDuplicate, ProposalStatus.NeedsDecision],
            plan.Proposals.Select(p => p.Status));
        var ready = plan.Proposals[0];
        // The outflow of -45.50 is booked as a positive 45.50, debit 4000 and credit 1020, which
        // is the IntoAccount. The posting carries the proposal's Key as its ImportKey so that a
        // later import can recognise it. The lower-case rule still matches "Migros".
        Assert.Equal((4000, 1020, 45.50m, ready.Key, MatchedBy.Rule),
            (ready.Posting!.Debit, ready.Posting.Credit, ready.Posting.Amount, ready.Posting.ImportKey, ready.MatchedBy));
        // The unknown payee starts on the account it was last booked to.
        Assert.Equal(6200, plan.Proposals[2].CounterAccount);
        // ReadyTotal keeps the bank sign: the single ready row sums to -45.50, not 45.50.
        Assert.Equal((1, 1, 1, -45.50m), (plan.Ready, plan.NeedsAttention, plan.Skipped, plan.ReadyTotal));
    }

    [Fact]
    public void AnOpenBillSettlesItsPaymentAndARuleOntoTheAccountItselfIsFlagged()
    {
        // Row 1 names the bill's company and amount. Row 2 matches a rule whose target is the
        // import account 1020 itself.
        BankStatementRow[] rows = [Row(1, "Muster Bau AG Rechnung 77", -120m), Row(2, "Transfer to savings", -50m)];
        var plan = ImportPlanner.Plan(rows, new ImportOptions
        {
            IntoAccount = 1020, Accounts = [],
            Rules = [new ImportRule("savings", 1020)],
            Bills = [new BillForMatching { Title = "Invoice 77", CompanyTitle = "Muster Bau AG", Amount = 120m, Account = 6100 }],
        });

        // The -120 payment matches the open bill of 120 from "Muster Bau AG", takes the bill's
        // account 6100 as its counter account, and points at the bill through Settles.
        var bill = plan.Proposals[0];
        Assert.Equal((ProposalStatus.Ready, 6100, MatchedBy.Bill, "Invoice 77"),
            (bill.Status, bill.CounterAccount, bill.MatchedBy, bill.Settles?.Bill.Title));
        var same = plan.Proposals[1];
        // A rule that would book 1020 against 1020 is not made ready. It is flagged SameAccount
        // and left for a decision.
        Assert.Equal((ProposalStatus.NeedsDecision, true), (same.Status, same.SameAccount));
        Assert.Equal((1, 1), (plan.Settled, plan.NeedsAttention));
    }
}
