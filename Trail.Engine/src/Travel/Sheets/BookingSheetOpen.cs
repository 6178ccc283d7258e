namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The ground-transport block a <see cref="BookingSheet"/> carries as a
/// placeholder where the components are still to be supplied &#x2014; a heading
/// over the would-be entries.
/// </summary>
/// <param name="Heading">The bold line the ground-transport block carries.</param>
/// <param name="Items">The placeholder entries beneath it, in reading order.</param>
public sealed record BookingSheetOpen(
    string Heading,
    System.Collections.Generic.IReadOnlyList<string> Items);
