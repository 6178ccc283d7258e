using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>An entry of the safe: its identity and its field values, keyed by field name.</summary>
public sealed record SealedNote(Guid Uid, IReadOnlyDictionary<string, string> Values)
{
	public string Title => Values.GetValueOrDefault("title", "");
	public string Text => Values.GetValueOrDefault("text", "");
}

/// <summary>
/// The password store.  Each entry is one record of family "safe": its fields
/// (title, text, group, urls, username, email, password, totp) as a JSON object
/// in <see cref="RecordRow.Json"/>.  Fields that are missing or not strings read
/// as empty; records whose JSON does not parse are skipped.
/// </summary>
public static class SafeStore
{
	public const string Family = "safe";
	public const string Source = "app";

	/// <summary>The family's fields — the names <see cref="SealedNote.Values"/> is keyed by.</summary>
	public static readonly string[] Fields = ["title", "text", "group", "urls", "username", "email", "password", "totp"];

	public static async Task<IReadOnlyList<SealedNote>> ReadAsync(TrailDb db, CancellationToken cancel = default)
	{
		// No tracking is needed, since the rows are only read and turned into new notes.
		var rows = await db.Records.AsNoTracking()
			.Where(r => r.Family == Family)
			.Select(r => new { r.Uid, r.Json })
			.ToListAsync(cancel);

		var notes = new List<SealedNote>();
		foreach (var row in rows)
		{
			try
			{
				// A record whose JSON does not parse throws here and is skipped by the catch
				// below, so one bad row never hides the rest.
				using var doc = JsonDocument.Parse(row.Json);
				var root = doc.RootElement;
				var values = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (var f in Fields)
					values[f] = root.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
				notes.Add(new SealedNote(row.Uid, values));
			}
			catch (JsonException) { }
		}
		return notes;
	}
}
