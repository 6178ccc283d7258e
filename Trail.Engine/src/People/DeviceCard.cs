namespace Trail.Engine.People;

/// <summary>
/// A card on a device's address book: its id there, its key, and the card itself.
/// </summary>
public sealed record DeviceCard(string Id, string Key, VCardEntry Card);

/// <summary>A card to publish, under its key, with its photo where there is one.</summary>
public sealed record PublishedCard(string Key, VCardEntry Card, string? Photo = null);
