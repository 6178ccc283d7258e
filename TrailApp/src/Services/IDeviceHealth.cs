/*
 * Health data: an availability flag, an async access request, a list of sources, and batched reads
 * from string-keyed anchors since a given time.
 */
namespace TrailApp.Services;

public interface IDeviceHealth
{
    bool IsAvailable { get; }
    Task<bool> RequestAccessAsync();
    Task<IReadOnlyList<DeviceHealthSource>> SourcesAsync();
    Task<DeviceHealthBatch> ReadAsync(IReadOnlyDictionary<string, string> anchors, DateTimeOffset since);
}
