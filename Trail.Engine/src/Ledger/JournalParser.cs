
/*
 * Immutable value-equality records for parse results: postings with per-line problems, and entries
 * carrying optional debit and credit accounts plus account legs.
 */
namespace Trail.Engine.Ledger;

/// <summary>
/// Difference defaults to null unless the creator supplies one.
/// </summary>
public sealed record JournalProblem(
    int Line,
    string Raw,
    JournalProblemReason Reason,
    decimal? Difference = null);

public sealed record ParsedJournal(
    IReadOnlyList<Posting> Postings,
    IReadOnlyList<JournalProblem> Problems);

public sealed record SplitLine(int Account, decimal Amount, string? Text);

public sealed record SplitEntry(
    int? Debit,
    int? Credit,
    IReadOnlyList<SplitLine> Legs,
    decimal Amount);
