using System.Collections.Generic;

namespace TrailApp.Services;

/// <summary>A health data source on the device — its id and display name.</summary>
public sealed record DeviceHealthSource(string Id, string Name);

/// <summary>
/// One batch of the device's Health readings: the samples, the ids deleted, and the anchors to
/// continue from.
/// </summary>
public sealed record DeviceHealthBatch(
    IReadOnlyList<Trail.Engine.Health.AppleHealthSample> Samples,
    IReadOnlyList<string> Deleted, IReadOnlyDictionary<string, string> Anchors);

/// <summary>One address-book account — the fields the device's source list hands up.</summary>
public sealed record DeviceContactAccount(string Id, string Title, bool HasGroups, bool IsDefault);
