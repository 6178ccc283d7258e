/*
 * Declares two immutable positional records holding footer strings and a labelled value flagged
 * when negative.
 */
namespace Trail.Print.Sheets;

public sealed record LedgerFooter(string Truth, string Currency, string Credit);

public sealed record LedgerStat(string Label, string Value, bool Negative);
