// Stand-in for the device's health data (Platform.DeviceHealth), which a desktop lacks: the samples are what the
// user writes into health.json (DeviceFile), and each source is named by its samples.

using Trail.Engine.Health;

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>The device's health samples, and the ids of those it has deleted, as one file.</summary>
internal sealed class FileDeviceHealth : IDeviceHealth
{
    /// <summary>What the file holds.</summary>
    internal sealed class Held
    {
        public List<AppleHealthSample> Samples { get; set; } = [];

        /// <summary>The ids of samples deleted on the device.</summary>
        public List<string> Deleted { get; set; } = [];
    }

    private readonly DeviceFile<Held> _file = new("health.json");

    public bool IsAvailable => true;

    public Task<bool> RequestAccessAsync() => Task.FromResult(true);

    public Task<IReadOnlyList<DeviceHealthSource>> SourcesAsync() => Task.FromResult<IReadOnlyList<DeviceHealthSource>>(
        [.. _file.Read().Samples.DistinctBy(s => s.Source).Select(s => new DeviceHealthSource(s.Source, s.SourceName))]);

    /// <summary>Each source's anchor is the ids of its samples already handed out: a sample is new until it is in
    /// the anchor, and a deleted one is handed out as deleted once, as it leaves the anchor.</summary>
    public Task<DeviceHealthBatch> ReadAsync(IReadOnlyDictionary<string, string> anchors, DateTimeOffset since)
    {
        var held = _file.Read();
        var seen = anchors.ToDictionary(a => a.Key, a => a.Value.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet());
        var deleted = held.Deleted.Where(id => seen.Values.Any(ids => ids.Remove(id))).ToList();
        var fresh = held.Samples.Where(s => !held.Deleted.Contains(s.Uuid) && Readings.Moment(s.At) >= since
            && !(seen.TryGetValue(s.Source, out var ids) && ids.Contains(s.Uuid))).ToList();
        foreach (var sample in fresh)
            (seen.TryGetValue(sample.Source, out var ids) ? ids : seen[sample.Source] = []).Add(sample.Uuid);
        return Task.FromResult(new DeviceHealthBatch(fresh, deleted, seen.ToDictionary(a => a.Key, a => string.Join(',', a.Value))));
    }
}
