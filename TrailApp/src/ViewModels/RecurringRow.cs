namespace TrailApp.ViewModels;

using Trail.Data;
using Trail.Engine.Money;


/// <summary>One committed regular cost as a flat record for the recurring-cost register, with its display texts pre-formatted. A commitment the family saved once and leaves running.</summary>
/// <param name="Stored">The committed recurring cost itself.</param>
/// <param name="Name">What the recurring cost is for, or an em dash when not recorded.</param>
/// <param name="Rhythm">The payment rhythm as displayed, such as "Monthly".</param>
/// <param name="Amount">The amount of one time as displayed.</param>
/// <param name="Dates">The period the commitment spans as displayed, such as "4 Jan 2026 – now".</param>
/// <param name="Category">The category the recurring cost counts to, or an em dash when uncategorised.</param>
/// <param name="Occurrences">The scope as displayed, such as "26 times".</param>
/// <param name="Status">Whether the commitment still runs or has ended.</param>
/// <param name="IsActive">Whether the commitment still runs, so the surface can tone the active rows apart.</param>
/// <param name="Next">When the rhythm next falls due as displayed, or null once the commitment has ended.</param>
public record RecurringRow(
    Stored<RecurringCost> Stored,
    string Name,
    string Rhythm,
    string Amount,
    string Dates,
    string Category,
    string Occurrences,
    string Status,
    bool IsActive,
    string? Next)
{
    /// <summary>Whether the commitment still runs, so the surface can show a next-due date for it.</summary>
    public bool HasNext => Next is not null;
}
