using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// <summary>
/// The application's own way of making a sync change: apply it to the database and save it.
/// </summary>
public sealed class LocalWriter : IRecordWriter
{
   private readonly TrailDb db;

   public LocalWriter(TrailDb db)
   {
      this.db = db;
   }

   /// <summary>
   /// Makes a record with a new uid and returns that uid.
   /// </summary>
   public async Task<Guid> AddAsync(string entity, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel = default)
   {
      var kind = Kind(entity, values.Keys);
      // A new record needs the full set of fields the kind asks for; a partial set is refused
      // before any uid is made.
      if (!kind.Creates(values.Keys))
         throw new ArgumentException($"These fields do not make a {entity}.", nameof(values));

      // Version 7 uids carry their creation time first, so records made later sort after earlier
      // ones.
      Guid uid = Guid.CreateVersion7();
      try
      {
         await kind.CreateAsync(db, uid.ToString(), values, cancel);
      }
      catch
      {
         // A record half made is dropped, so a later save does not store it.
         db.ChangeTracker.Clear();
         throw;
      }
      await db.SaveChangesAsync(cancel);
      return uid;
   }

   /// <summary>
   /// Sets the given fields of the record.
   /// A record that is not in the database yet is made from them when they are enough to make one.
   /// </summary>
   public async Task EditAsync(string entity, Guid uid, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel = default)
   {
      var kind = Kind(entity, values.Keys);
      object row = await kind.FindAsync(db, uid.ToString(), cancel);
      try
      {
      if (row != null)
      {
      foreach ((string field, JsonElement value) in values)
         await kind.SetAsync(db, row, field, value, cancel);
      }
      else if (kind.Creates(values.Keys))
      {
      await kind.CreateAsync(db, uid.ToString(), values, cancel);
      }
      else
         throw new InvalidOperationException($"No {entity} {uid} on this device.");
      }
      catch
      {
         // Fields already set, or a record half made, are dropped, so a later save does not store
         // part of this edit.
         db.ChangeTracker.Clear();
         throw;
      }

      // All field changes and any create go out in one save, so a failure in one field leaves none
      // of them stored.
      await db.SaveChangesAsync(cancel);
   }

   public async Task DeleteAsync(string entity, Guid uid, CancellationToken cancel = default)
   {
      // Deletion passes no fields, so only the kind name is checked.
      var kind = Kind(entity, []);
      object row = await kind.FindAsync(db, uid.ToString(), cancel);
      // Deleting a record this device does not have is not an error; the save still runs.
      if (row != null)
         kind.Remove(db, row);

      await db.SaveChangesAsync(cancel);
   }

   private static ISyncEntity Kind(string entity, IEnumerable<string> fields)
   {
      if (! SyncEntities.All.TryGetValue(entity, out var kind))
         throw new ArgumentException($"'{entity}' is not a record kind.", nameof(entity));

      // Every supplied field must belong to the kind; the first unknown one is reported and
      // nothing is written.
      string field = fields.FirstOrDefault(field => ! kind.Fields.Contains(field));
      if (field != null)
         throw new ArgumentException($"'{field}' is not a {entity} field.", nameof(fields));

      return kind;
   }
}

/// <summary>
/// Reading a posting's fields as sync values and writing sync values back into a posting.
/// </summary>
internal static class PostingFields
{
   public static readonly string[] Names = ["journal", "date", "debit", "credit", "amount", "currency", "text", "reference", "counterAmount", "counterCurrency", "entry", "splitOf", "importKey"];

   public const string Entity = "posting";

   public static JsonElement Get(PostingRow row, string journalTitle, string field)
   {
      return field switch
      {
         "journal" => Json(journalTitle),
         "date" => Json(row.Date),
         "debit" => Json(row.Debit),
         "credit" => Json(row.Credit),
         "amount" => Json(row.Amount),
         "currency" => Json(row.Currency),
         "text" => Json(row.Text),
         "reference" => Json(row.Reference),
         "counterAmount" => Json(row.CounterAmount),
         "counterCurrency" => Json(row.CounterCurrency),
         "entry" => Json(row.Entry),
         "splitOf" => Json(row.SplitOf),
         "importKey" => Json(row.ImportKey),
         _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a posting field that syncs."),
      };
   }

   public static void Set(PostingRow row, string field, JsonElement value)
   {
      switch (field)
      {
         // A null date or text becomes an empty string, while the other text fields keep null.
         case "date": row.Date = value.GetString() ?? ""; break;
         case "debit": row.Debit = Int(value); break;
         case "credit": row.Credit = Int(value); break;
         // Amount has no null case; a null value throws instead of clearing it.
         case "amount": row.Amount = value.GetDecimal(); break;
         case "currency": row.Currency = Str(value); break;
         case "text": row.Text = value.GetString() ?? ""; break;
         case "reference": row.Reference = Str(value); break;
         case "counterAmount": row.CounterAmount = value.ValueKind == JsonValueKind.Null ? null : value.GetDecimal(); break;
         case "counterCurrency": row.CounterCurrency = Str(value); break;
         case "entry": row.Entry = value.ValueKind == JsonValueKind.Null ? null : value.GetGuid(); break;
         case "splitOf": row.SplitOf = Str(value); break;
         case "importKey": row.ImportKey = Str(value); break;
         // The journal is not stored on the row; Get takes its title from the caller, so setting
         // it here is ignored.
         case "journal": break;
         default: throw new ArgumentOutOfRangeException(nameof(field), field, "Not a posting field that syncs.");
      }
   }

   public static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

   private static int? Int(JsonElement value) => value.ValueKind == JsonValueKind.Null ? null : value.GetInt32();

   private static string Str(JsonElement value) => value.ValueKind == JsonValueKind.Null ? null : value.GetString();

   /// <summary>
   /// Raw JSON text, so a string keeps its quotes: "abc" comes back as "\"abc\"".
   /// </summary>
   public static string Text(JsonElement value) => value.GetRawText();

   /// <summary>
   /// A journal is a month written "yyyy-MM"; anything else is rejected.
   /// </summary>
   public static string Month(JsonElement journal)
   {
      string month = journal.GetString();
      // Length 7 and a parse of day one together accept "2024-03" and refuse "2024-3" or
      // "2024-13".
      if (month == null || month.Length != 7 || !DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
         throw new FormatException($"'{journal}' is not a month.");

      return month;
   }
}
