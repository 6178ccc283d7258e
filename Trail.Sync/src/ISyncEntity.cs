/*
 * Describes one syncable entity to the engine: it finds a record by its key string, decides from a
 * change's field names whether the change creates the record, creates it, reads and writes single
 * fields as JSON elements, or removes it whole. Rows travel as plain objects, so each
 * implementation casts back to its own row type.
 */
using System.Text.Json;
using Trail.Data;

namespace Trail.Sync;

internal interface ISyncEntity
{
	/// <summary>
	/// The entity name; TripLineEntity.Stop, for example, answers "tripStop".
	/// </summary>
	string Name { get; }

	// every field the entity writes
	IReadOnlyCollection<string> Fields { get; }

	// the record a change names, or null
	Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel);

	// whether a change with these fields creates its record under its uid
	bool Creates(IEnumerable<string> fields);

	// the record created whole under its uid with the delivered values
	Task<object?> CreateAsync(TrailDb db, string key, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel);

	// a field of a record as a JSON element
	Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel);

	// writes a field of a record, the rest of the record keeps
	Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel);

	// removes a record whole
	void Remove(TrailDb db, object row);
}
