/*
 * Checks Statement parsing for two export profiles: the semicolon e-banking export and the comma
 * card export. It then checks that running balances reconcile, that declined card rows are
 * filtered out, and how import keys are built for repeated or referenced rows. The first two tests
 * share one sample export.
 */
using Trail.Engine.Ledger;
using Xunit;

namespace Trail.Tests.Engine;

public class LedgerStatementTests
{
    const string Ebanking =
        "\uFEFFDatum;Valuta;Buchungstext;Belastung;Gutschrift;Saldo CHF\r\n" +
        "03.01.2024;03.01.2024;Belastung e-banking / Migros Mitteilung: Einkauf;45.50;;954.50\r\n" +
        "02.01.2024;02.01.2024;Zahlungseingang / Employer AG Ref.-Nr. 12345;;1'000.00;1000.00\r\n" +
        "31.02.2024;;Nonsense;1.00;;\r\n" +
        "04.01.2024;04.01.2024;Both sides;1.00;2.00;\r\n";

    [Fact]
    public void EbankingExportReadsSignedRowsAndReportsTheRest()
    {
        var parsed = Statement.ParseStatement(Ebanking, Statement.SwissEbankingProfile);
        Assert.Equal("CHF", parsed.Currency);
        // Debits come out negative and credits positive, and dates are rewritten to yyyy-MM-dd.
        // "1'000.00" reads as 1000.
        Assert.Equal([("2024-01-03", -45.50m), ("2024-01-02", 1000m)], parsed.Rows.Select(r => (r.Date, r.Amount)));
        // The booking-type prefix before " / " is dropped from the text.
        Assert.Equal("Migros Mitteilung: Einkauf", parsed.Rows[0].Text);
        Assert.Equal("Migros", Statement.CounterpartyOf(parsed.Rows[0].Text));
        Assert.Equal("12345", parsed.Rows[1].Reference);
        Assert.Equal([(4, StatementProblemReason.NoDate), (5, StatementProblemReason.NoAmount)],
            parsed.Problems.Select(p => (p.Line, p.Reason)));
    }

    [Fact]
    public void RunningBalancesReconcileOldestFirstAndFindTheOpening()
    {
        var parsed = Statement.ParseStatement(Ebanking, Statement.SwissEbankingProfile);
        // Working oldest first, the opening is 1000.00 - 1000 = 0. Then 0 + 1000 = 1000 and 1000 -
        // 45.50 = 954.50 both match the stated balances.
        var ok = Statement.ReconcileStatement(parsed.Rows, newestFirst: true);
        Assert.True(ok.Ok);
        Assert.Equal(0m, ok.Opening);

        var broken = Statement.ReconcileStatement([parsed.Rows[0] with { Balance = 950m }, parsed.Rows[1]], newestFirst: true);
        Assert.False(broken.Ok);
        var gap = Assert.Single(broken.Breaks);
        Assert.Equal((2, 954.50m, 950m), (gap.Line, gap.Expected, gap.Stated));
    }

    [Fact]
    public void CardExportTakesTheFeeAndKeepsDeclinedRowsUnaccepted()
    {
        var parsed = Statement.ParseStatement(
            "id,card,valuta,date,text,amount,fee,currency,status,balance\n" +
            "1,x,2024-01-02,2024-01-02,Coffee,-20.00,0.50,EUR,completed,79.50\n" +
            "2,x,2024-01-03,,Refund,5.00,0,EUR,DECLINED,\n",
            Statement.CardAccountProfile);
        // The fee is added to the outflow: -20.00 - 0.50 = -20.50. The DECLINED row is still
        // parsed but is not accepted.
        Assert.Equal([(-20.50m, true), (5m, false)], parsed.Rows.Select(r => (r.Amount, r.Accepted)));
        // The declined row has no date, so the valuta column 2024-01-03 is used.
        Assert.Equal("2024-01-03", parsed.Rows[1].Date);
        Assert.Single(Statement.AcceptedRows(parsed, Statement.CardAccountProfile));
    }

    [Fact]
    public void RepeatedRowsGetNumberedKeys()
    {
        var row = new BankStatementRow { Line = 2, Date = "2024-01-02", Text = "Fee", RawText = "Fee", Amount = -1m, Currency = "CHF", Accepted = true };
        // A key without a reference is date~amount to two decimals~text, and the second identical
        // row gets "#2". A row with a reference gets "ref:" plus the reference instead.
        Assert.Equal(["2024-01-02~-1.00~Fee", "2024-01-02~-1.00~Fee#2", "ref:7"],
            Statement.StatementRowKeys([row, row, row with { Reference = "7" }]));
    }
}
