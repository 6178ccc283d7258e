/*
 * Pairs a record's uid with its requested fields, decoded to strings by name;
 * HealthStore.ReadAsync fills in every requested field, using empty when it is absent or not a
 * string.
 */
namespace Trail.Data;

public sealed record SealedRecord(Guid Uid, IReadOnlyDictionary<string, string> Values);
