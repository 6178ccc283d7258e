using System.Text.Json;
using Trail.Engine.Seed;

namespace Trail.Engine.Ledger;

/// <summary>
/// The yearly money plan of an account — one record of the <c>nodatrail · budget</c> family.
/// </summary>
/// <example>
/// <code>
/// IReadOnlyList&lt;AccountBudget&gt; plans = AccountBudget.From(folder);
/// </code>
/// </example>
public sealed record AccountBudget
{
    /// <summary>The plan's title.</summary>
    public string Title { get; init; } = "";

    /// <summary>The plan's year or month, when there is one.</summary>
    public string? Period { get; init; }

    /// <summary>The plan's currency.</summary>
    public string? Currency { get; init; }

    /// <summary>The plan's lines, in their stored order.</summary>
    public IReadOnlyList<AccountBudgetLine> Lines { get; init; } = [];

    /// <summary>The month through which the record is closed.</summary>
    public int ClosedThrough { get; init; }

    /// <summary>The record this one refers to, when there is one.</summary>
    public int? Via { get; init; }

    /// <summary>
    /// Every yearly plan in the <c>nodatrail/budget</c> family of the folder.
    /// </summary>
    public static IReadOnlyList<AccountBudget> From(SeedFolder folder)
    {
        // Each record of the family becomes one plan, in the order the folder yields them. A
        // record that deserializes to null stops the whole read with a SeedException naming its
        // path, so one empty record yields no plans at all rather than a shorter list.
        return
        [
            .. folder.Family("nodatrail", "budget")
                .Select(entry => JsonSerializer.Deserialize<AccountBudget>(entry.Record, SeedFolder.Json)
                                 ?? throw new SeedException(entry.Path + ": budget record is empty.")),
        ];
    }
}
