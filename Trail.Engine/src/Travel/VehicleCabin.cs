namespace Trail.Engine.Travel;

/// <summary>
/// One vehicle cabin-feature record, contributed inline by the owner from a
/// rental website or the dealer; per-entry descriptions are owner-authored
/// prose under the committed owner's prose carve-out.
/// </summary>
/// <param name="Name">Display name of the cabin feature.</param>
/// <param name="Description">Owner-authored prose (rental-site inheritance is
/// a distinctness trap: the prose travels well when generated, the specifics
/// reconcile).</param>
/// <param name="Image">Image asset reference when one exists; missing images
/// degrade quietly as the existing not-collected-live pattern (no network at
/// build).</param>
public record VehicleCabin(string Name, string Description, string? Image);
