/*
 * Writes the whole database as one JSON object and reads such an object back into an empty
 * database. Both directions walk the tables in the foreign-key order from Tables and key each
 * value by its column name, so ReadAsync looks up exactly the names WriteAsync wrote. WriteAsync
 * writes a header and then the rows table by table, clearing the change tracker after each table.
 * ReadAsync checks the header, then adds the rows table by table inside one transaction.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Trail.Data;

public static class DataExport
{
	public const string Format = "trailapp-data";
	public const int Version = 1;
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

	// Every mapped table, ordered so nothing points at a row that isn't yet written.
	private static IEnumerable<IEntityType> Tables(TrailDb db)
	{
		// Owned types are left out, because their columns live in the owner's table.
		var all = db.Model.GetEntityTypes().Where(t => !t.IsOwned()).ToList();
		var done = new List<IEntityType>();
		while (done.Count < all.Count)
		{
			// Picks a table whose principals are all placed already. A self-reference counts as
			// met. If the foreign keys form a cycle, First throws.
			var next = all.First(t => !done.Contains(t)
				&& t.GetForeignKeys().All(fk => fk.PrincipalEntityType == t || done.Contains(fk.PrincipalEntityType)));
			done.Add(next);
		}
		return done;
	}

	private static string Table(IEntityType type) => type.GetTableName() ?? type.ClrType.Name;

	public static async Task WriteAsync(TrailDb db, Stream output, DateTimeOffset now, CancellationToken cancel = default)
	{
		await using var w = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true });
		w.WriteStartObject();
		w.WriteString("format", Format);
		w.WriteNumber("version", Version);
		// The "O" round-trip format keeps the offset and the full precision.
		w.WriteString("exportedAt", now.ToString("O"));
		// The newest applied migration; the reader checks it against its own.
		w.WriteString("schema", (await db.Database.GetAppliedMigrationsAsync(cancel)).LastOrDefault() ?? "");
		w.WriteStartObject("tables");
		foreach (var type in Tables(db))
		{
			var properties = type.GetProperties().ToList();
			w.WriteStartArray(Table(type));
			// Each table's rows are loaded into memory together before any of them is written.
			foreach (var row in await Rows(db, type).ToListAsync(cancel))
			{
				var entry = db.Entry(row);
				w.WriteStartObject();
				foreach (var property in properties)
				{
					w.WritePropertyName(property.GetColumnName());
					object? value = entry.Property(property.Name).CurrentValue;
					// Dividing by this one drops trailing zeros from the scale, so 2.50m is
					// written as 2.5.
					if (value is decimal d) value = d / 1.0000000000000000000000000000m;
					JsonSerializer.Serialize(w, value, property.ClrType, Json);
				}
				w.WriteEndObject();
			}
			w.WriteEndArray();
			// Don't let the rows pile up in the change tracker.
			db.ChangeTracker.Clear();
		}
		w.WriteEndObject();
		w.WriteEndObject();
		await w.FlushAsync(cancel);
	}

	/// <summary>
	/// Reflection calls Set&lt;T&gt; for a type that is only known at run time.
	/// </summary>
	private static IQueryable<object> Rows(TrailDb db, IEntityType type) =>
		(IQueryable<object>)typeof(DataExport)
			.GetMethod(nameof(Set), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
			.MakeGenericMethod(type.ClrType).Invoke(null, [db])!;

	private static IQueryable<object> Set<T>(TrailDb db) where T : class => db.Set<T>().AsTracking();

	public static async Task<int> ReadAsync(TrailDb db, Stream input, CancellationToken cancel = default)
	{
		using var document = await JsonDocument.ParseAsync(input, default, cancel);
		var root = document.RootElement;
		if (!root.TryGetProperty("format", out var format) || format.GetString() != Format)
			throw new DataExportException("This file is not a TRAILapp data export.");
		// Exports of this version or older are accepted.
		if (root.GetProperty("version").GetInt32() > Version)
			throw new DataExportException("This export was written by a newer version of the app.");
		var schema = root.GetProperty("schema").GetString() ?? "";
		// An empty schema skips the check. Otherwise the name must be a known or legacy migration.
		if (schema != "" && !db.Database.GetMigrations().Contains(schema) && !LegacyMigrations.IsOld(schema))
			throw new DataExportException("This export was written by a newer version of the app.");
		if (await db.Notes.AnyAsync(cancel) || await db.Records.AnyAsync(cancel))
			throw new InvalidOperationException("The database already holds data; start from an empty one.");
		var tables = root.GetProperty("tables");
		int count = 0;
		// If any step throws before the commit, disposing the transaction rolls back every table.
		await using var transaction = await db.Database.BeginTransactionAsync(cancel);
		foreach (var type in Tables(db))
		{
			if (!tables.TryGetProperty(Table(type), out var rows)) continue;
			var properties = type.GetProperties().ToList();
			foreach (var row in rows.EnumerateArray())
			{
				var entity = Activator.CreateInstance(type.ClrType)!;
				var entry = db.Entry(entity);
				foreach (var property in properties)
				{
					// A column missing from the row leaves the new entity's default value.
					if (!row.TryGetProperty(property.GetColumnName(), out var value)) continue;
					entry.Property(property.Name).CurrentValue =
						JsonSerializer.Deserialize(value, property.ClrType, Json);
				}
				entry.State = EntityState.Added;
				count++;
			}
			// Saving after each table means the principal rows exist before their dependents are
			// inserted.
			await db.SaveChangesAsync(cancel);
			db.ChangeTracker.Clear();
		}
		await transaction.CommitAsync(cancel);
		return count;
	}
}
