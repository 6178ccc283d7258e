/*
 * Pairs a posting with display strings that are already formatted; IsImported is true when the
 * posting has an import key.
 */
using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

public record StatementLine(Posting Posting, string Date, string Text, string Other,
    string Change, string Balance, bool IsNegative, bool IsSplit,
    bool HasReceipt = false)
{
    public bool IsImported => Posting.ImportKey != null;
}
