/*
 * Serializes a change's operation as the JSON string "upsert" or "delete" rather than as a number.
 */
using System.Text.Json.Serialization;

namespace Trail.Sync;

// The operation a change carries.
[JsonConverter(typeof(JsonStringEnumConverter<ChangeOp>))]
public enum ChangeOp
{
	[JsonStringEnumMemberName("upsert")] Upsert,
	[JsonStringEnumMemberName("delete")] Delete,
}
