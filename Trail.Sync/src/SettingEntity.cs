/*
 * Syncs app settings, stored as SettingRow rows with a name and a value kept as raw JSON text.
 * FindAsync searches the database and then the unsaved local rows. CreateAsync adds a row with an
 * empty name and applies each incoming value through SetAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// An app setting: a name and a value that is any JSON.
internal sealed class SettingEntity : ISyncEntity
{
    public const string Entity = "setting";
    public string Name => Entity;

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        var uid = Guid.Parse(key);
        // Settings added to this context but not yet saved aren't returned by the query, so the
        // local rows are checked too.
        return await db.Settings.FirstOrDefaultAsync(s => s.Uid == uid, cancel)
                ?? db.Settings.Local.FirstOrDefault(s => s.Uid == uid);
    }

    public bool Creates(IEnumerable<string> fields) => fields.Contains("name");

    public async Task<object?> CreateAsync(TrailDb db, string key, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        var row = new SettingRow { Uid = Guid.Parse(key), Name = "" };
        db.Settings.Add(row);
        foreach (var (f, v) in values)
            await SetAsync(db, row, f, v, cancel);
        return row;
    }

    public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var s = (SettingRow)row;
        // The value is parsed again from its stored text and cloned, so the element outlives the
        // parse.
        JsonElement value = field switch
        {
            "name" => SyncEntities.Json(s.Name),
            "value" => System.Text.Json.JsonDocument.Parse(s.ValueJson).RootElement.Clone(),
            _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a setting field that syncs."),
        };
        return Task.FromResult(value);
    }

    public Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        var s = (SettingRow)row;
        switch (field)
        {
            case "name": s.Name = SyncEntities.Text(value); break;
            // Any JSON, null included, is kept verbatim as raw text, unlike name, which goes
            // through SyncEntities.Text.
            case "value": s.ValueJson = value.GetRawText(); break;
            default: throw new ArgumentOutOfRangeException(nameof(field), field, "Not a setting field that syncs.");
        }
        return Task.CompletedTask;
    }

    public void Remove(TrailDb db, object row) => db.Settings.Remove((SettingRow)row);
    public IReadOnlyCollection<string> Fields { get; } = ["name", "value"];
}
