using System.Text.Json;

namespace Trail.Sync;

// Writes an entity's record through the entity's own rules. The engine knows
// the writer only through this interface, so it works without the apps.
public interface IRecordWriter
{
	// Creates the record a device added; the field set is the written set
	// only. Returns the written uid.
	Task<Guid> AddAsync(string entity, IReadOnlyDictionary<string, JsonElement> values,
		CancellationToken cancel = default);

	// Writes the change a device named into the record under its uid; the
	// field set is the written set only.
	Task EditAsync(string entity, Guid uid, IReadOnlyDictionary<string, JsonElement> values,
		CancellationToken cancel = default);

	// Deletes the record at its uid.
	Task DeleteAsync(string entity, Guid uid, CancellationToken cancel = default);
}
