/*
 * Holds a retirement plan's input settings as an immutable record set through init accessors. Any
 * collection left unset is empty rather than null, and any unset text is an empty string.
 */
namespace Trail.Engine.Ledger;

public sealed record RetirementPlanInfo
{
    public string Title { get; init; } = "";
    public int FirstYear { get; init; }
    public int Years { get; init; } = 5;
    public string Person1 { get; init; } = "";
    public string Person2 { get; init; } = "";
    public string Currency { get; init; } = "";
    public int GroupDepth { get; init; } = 2;
    /// <summary>
    /// Nullable, so a plan can leave the opening amount unset instead of using zero.
    /// </summary>
    public decimal? Opening { get; init; }
    public IReadOnlyDictionary<RetirementWealthGroup, RetirementWealthStart> Wealth { get; init; } =
        new Dictionary<RetirementWealthGroup, RetirementWealthStart>();
    public IReadOnlyList<RetirementMortgage> Mortgages { get; init; } = [];
    public IReadOnlyDictionary<string, RetirementWealthGroup> WealthMap { get; init; } =
        new Dictionary<string, RetirementWealthGroup>();
    public string Note { get; init; } = "";
}
