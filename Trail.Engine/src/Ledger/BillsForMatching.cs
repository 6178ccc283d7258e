using System;
using System.Collections.Generic;

namespace Trail.Engine.Ledger;

/// One line of a bill: an account and what to book against it.
public record BillLine(int Account, decimal Amount, string Note = "");

/// A bill in the shape the matcher keeps one in. Paid... are set when it is known to be settled.
/// CompanyTitle is the title of the company the bill is addressed to.
public record BillForMatching
{
    public required string Title { get; init; }
    public string? CompanyTitle { get; init; }
    public decimal? Amount { get; init; }
    public string? Currency { get; init; }
    public int? Account { get; init; }
    /// <summary>
    /// An empty list, never null, when the bill has no lines.
    /// </summary>
    public IReadOnlyList<BillLine> Lines { get; init; } = Array.Empty<BillLine>();
    /// <summary>
    /// Dates are kept as the text they were given in, not parsed.
    /// </summary>
    public string? IssueDate { get; init; }
    public string? DueDate { get; init; }
    public string? PaidDate { get; init; }
    /// <summary>
    /// Account number the bill was paid from, set along with PaidDate when it is known to be
    /// settled.
    /// </summary>
    public int? PaidFrom { get; init; }
}

/// The bill a payment settles, and the other bills it also fits.
public record BillMatch(BillForMatching Bill, IReadOnlyList<BillForMatching> AlsoFits);
