namespace Trail.Data;

using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Defects and their comments as records: one record per defect and one per comment, the
/// kind in <see cref="RecordRow.Family"/>.
/// </summary>
public static class DefectStore {
  /// <summary>
  /// The record family of defects. <see cref="CommentFamily"/> holds their comments.
  /// <see cref="Fields"/> are the fields a defect record carries.
  /// </summary>
  public const string Family = "defect";
  /// <summary>
  /// Comment records carry the defect's UID, so a comment is read back only while its defect's
  /// record keeps that UID.
  /// </summary>
  public const string CommentFamily = "defectComment";
  public const string Source = "business";
  public static readonly IReadOnlyList<string> Fields = [
    "title", "number", "origins", "module", "detected", "target",
    "productRisk", "businessRisk", "implementationRisk", "occurrence",
    "prio", "status", "notes"];
  public static readonly IReadOnlyList<string> CommentFields = [
    "defect", "created", "author", "text"];
  /// <summary>
  /// The key under which a defect record carries its board cell.
  /// </summary>
  public const string BoardField = "board";

  /// <summary>
  /// The UID depends only on the family and the number's key, so the same number always maps to the
  /// same board defect record.
  /// </summary>
  public static Guid BoardDefectUid(string number) => Mapping.RecordUid(Family, "board/defect/" + Trail.Engine.Business.DefectLinks.Key(number));

  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>A defect as record fields: every name in <see cref="Fields"/>, null where the
  /// defect has no such property.</summary>
  public static Dictionary<string, JsonElement> FieldsOf(Trail.Engine.Business.Defect defect) {
    // Serializing the whole defect with web defaults yields camel-case names, which is what lets
    // the loop below find each name in Fields.
    var all = JsonSerializer.SerializeToElement(defect, Json);
    var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    foreach (var name in Fields)
      fields[name] = all.TryGetProperty(name, out var value) ? value.Clone()
        : JsonSerializer.SerializeToElement((string?)null);
    return fields;
  }

  /// <summary>A comment as record fields: the defect's UID under the family's own name, then
  /// creation time, author and text.
  /// </summary>
  public static Dictionary<string, JsonElement> FieldsOf(Trail.Engine.Business.DefectComment comment) => new(StringComparer.Ordinal) {
    [Family] = JsonSerializer.SerializeToElement(comment.Defect.ToString()),
    ["created"] = JsonSerializer.SerializeToElement(comment.Created),
    ["author"] = JsonSerializer.SerializeToElement(comment.Author),
    ["text"] = JsonSerializer.SerializeToElement(comment.Text),
  };

  /// <summary>
  /// The stored defects, ordered by their status's position in the status list and then by
  /// number descending, with each defect's comments ordered by creation time. A record that
  /// can't be read is skipped.
  /// </summary>
  public static async Task<StoredDefects> DefectsAsync(this TrailDb db, CancellationToken cancel = default) {
    // Statuses come from the business lists; a status is normalised through that list before it is
    // used for ordering.
    var lists = await BusinessListStore.BusinessListsAsync(db, cancel);
    var statuses = lists["business.defectStatuses"];
    // One query loads both families, and comments are then grouped in memory, so a comment whose
    // defect record is missing still appears under its UID.
    var records = await db.Records.AsNoTracking().Where(r => r.Family == Family || r.Family == CommentFamily).ToListAsync(cancel);
    var defects = new List<StoredDefect>();
    var commentsByDefect = new Dictionary<Guid, List<(Guid Uid, Trail.Engine.Business.DefectComment Comment)>>();
    foreach (var row in records) {
      try {
        if (row.Family == Family) {
          if (JsonSerializer.Deserialize<Trail.Engine.Business.Defect>(row.Json, Json) is { } defect)
            defects.Add(new(row.Uid, defect with { Status = statuses.Read(defect.Status) }));
          continue;
        }
        if (Comment(row.Json) is { } comment) {
          if (!commentsByDefect.TryGetValue(comment.Defect, out var list))
            commentsByDefect[comment.Defect] = list = [];
          list.Add((row.Uid, comment));
        }
      } catch (JsonException) {
        // One undecodable record must not hide the rest of the list from the user.
      }
    }
    var result = new List<StoredDefect>();
    // Ordering is by the status's list position and then by number compared as ordinal text, so
    // "9" sorts ahead of "10" in the descending order.
    result.AddRange(defects.OrderBy(d => statuses.Order(d.Defect.Status))
      .ThenByDescending(d => d.Defect.Number, StringComparer.Ordinal));
    return new(result,
      commentsByDefect.ToDictionary(c => c.Key, c => (IReadOnlyList<(Guid Uid, Trail.Engine.Business.DefectComment Comment)>)c.Value
        .OrderBy(x => x.Comment.Created, StringComparer.Ordinal).ToList()),
      lists);
  }

  private static Trail.Engine.Business.DefectComment? Comment(string json) {
    using var document = JsonDocument.Parse(json);
    var root = document.RootElement;
    // Only string values count; a number or an object under the name reads as absent.
    string? Required(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
      ? value.GetString() : null;
    // Without a parseable defect UID the comment is dropped rather than attached to the empty UID.
    if (!Guid.TryParse(Required(Family), out var defect)) return null;
    return new() {
      Defect = defect,
      Created = Required("created") ?? "",
      Author = Required("author"),
      Text = Required("text") ?? "",
    };
  }

  /// <summary>
  /// A defect record's JSON with module, detected and target separated, both in the record
  /// and in its board cell; the JSON as it was where nothing needed separating.
  /// </summary>
  public static string SeparateModules(string json) {
    // A JSON null literal yields no object, and the input is then returned unchanged.
    var fields = JsonNode.Parse(json)?.AsObject();
    if (fields is null) return json;
    var changed = SeparateModules(fields);
    if (fields[BoardField] is JsonObject board)
      changed |= SeparateModules(board);
    // The text is re-serialized only when something changed, so untouched records keep their exact
    // original bytes.
    return changed ? fields.ToJsonString() : json;
  }

  internal static bool SeparateModules(JsonObject fields) {
    // Any non-null module, including an empty string, marks the fields as already separated, so
    // running this again changes nothing.
    if (fields["module"] is not null) return false; // already separated
    var (module, detected, target) = Trail.Engine.Business.DefectModules.Separate(Text(fields, "detected"), Text(fields, "target"));
    // A null module means the detected and target values held nothing to split, and the fields are
    // left as they were.
    if (module is null) return false;
    fields["module"] = module;
    fields["detected"] = detected;
    fields["target"] = target;
    return true;
  }

  private static string? Text(JsonObject fields, string name) =>
    fields[name] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

  /// <summary>The board cell of a defect record, property by property. An empty dictionary
  /// when there is no such record or the record has no board cell.</summary>
  public static async Task<IReadOnlyDictionary<string, JsonElement>> DefectBoardAsync(this TrailDb db, Guid defect, CancellationToken cancel = default) {
    // The family is checked too, so a UID belonging to a comment or another family yields an empty
    // board.
    var json = await db.Records.AsNoTracking().Where(r => r.Uid == defect && r.Family == Family).Select(r => r.Json).FirstOrDefaultAsync(cancel);
    var board = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    if (json is null) return board;
    using var record = JsonDocument.Parse(json);
    // A board cell that is not an object is treated as absent.
    if (record.RootElement.TryGetProperty(BoardField, out var cell) && cell.ValueKind == JsonValueKind.Object)
      foreach (var property in cell.EnumerateObject())
        board[property.Name] = property.Value.Clone();
    return board;
  }
}
