
namespace Trail.Engine.Travel.Costs;

/// <summary>
/// One contribution to a person's share. <see cref="LineAmount"/> is the full
/// gross cost of the source line; <see cref="SharedBy"/> is how many people
/// consume it; <see cref="Amount"/> is this person's portion (
/// <c>LineAmount / SharedBy</c>).
/// </summary>
public sealed record PersonShareItem(
    TripItemRef Source,
    EstimateLabel Label,
    BookingCategory Category,
    decimal Amount,
    string Currency,
    decimal LineAmount,
    int SharedBy,
    CostUnit Unit);

/// <summary>
/// What ONE person actually cost across the whole trip — the assignment model
/// over the flat ask (shared + per-unit costs split by CONSUMPTION share). A
/// person who didn't ski owes nothing of the skiers' pass.
/// </summary>
public sealed record PersonShare(
    string Person,
    IReadOnlyList<PersonShareItem> Items,
    decimal? Total,
    bool Partial);
