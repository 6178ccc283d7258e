/*
 * Maps budget lines, which have no table of their own, onto the sync interface: each line is a
 * JSON object in the "lines" array of a budget record's Json, found by its uid. FindAsync and
 * CreateAsync hand out a LineRef that pairs the budget row with the uid. GetAsync, SetAsync and
 * Remove read and rewrite through that reference, and every rewrite goes through Write, which
 * sorts the lines again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// A line of a budget. Budget lines live in their budget's data file, keyed by uid, so a line of a
/// budget that arrived from another device finds its way in (appended to its budget's lines) and a
/// line moved to another budget carries its uid along.
internal sealed class BudgetLineEntity(): ISyncEntity
{
    public const string Entity = "budgetLine";
    public string Name => Entity;

    /// <summary>
    /// Budget is settable so that moving a line to another budget can point this reference at the
    /// new budget, while the uid stays fixed.
    /// </summary>
    private sealed record LineRef(RecordRow Budget, Guid Uid)
    {
        public RecordRow Budget { get; set; } = Budget;
    }

    private static async Task<List<RecordRow>> BudgetsAsync(TrailDb db, CancellationToken cancel)
    {
        var stored = await db.Records.Where(r => r.Family == "budget").ToListAsync(cancel);
        // The query misses budgets that were added to the context but not yet saved, so the
        // tracked local ones are appended, and the Contains check keeps rows already returned by
        // the query from appearing twice.
        return [.. stored, .. db.Records.Local.Where(r => r.Family == "budget" && !stored.Contains(r))];
    }

    public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
    {
        var uid = Guid.Parse(key);
        // Each lookup is one pass over every budget's lines, and the first budget that holds the
        // uid wins.
        foreach (var budget in await BudgetsAsync(db, cancel))
            if (BudgetLines.Of(budget.Json).Any(line => line.Uid == uid))
                return new LineRef(budget, uid);
        return null;
    }

    public bool Creates(IEnumerable<string> fields) =>
        fields.Contains("budget") && fields.Contains("account");

    public async Task<object?> CreateAsync(TrailDb db, string key, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
    {
        var budgetUid = values["budget"].GetGuid();
        var budget = (await BudgetsAsync(db, cancel)).FirstOrDefault(r => r.Uid == budgetUid);
        var line = new JsonObject { ["uid"] = key };
        // The budget uid decides where the line lives and is not stored in it, while every other
        // value, account included, is copied as raw JSON.
        foreach (var (f, v) in values.Where(v => v.Key != "budget"))
            line[f] = JsonNode.Parse(v.GetRawText());
        // A remote line may omit a field never shown (position); keep one for the sorted rewrite.
        line["position"] ??= double.MaxValue / 2;
        // With no such budget on this side, the bare line object is returned and nothing is
        // written.
        if (budget is null)
            return line;
        Write(budget, record => (record["lines"] ??= new JsonArray()).AsArray().Add(line));
        return new LineRef(budget, Guid.Parse(key));
    }

    public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
    {
        var line = (LineRef)row;
        if (field == "budget")
            return Task.FromResult(SyncEntities.Json(line.Budget.Uid));
        // First throws if the line is no longer in the budget, and a field absent from the line
        // yields the JSON of a null string.
        var node = BudgetLines.Of(line.Budget.Json).First(l => l.Uid == line.Uid).Line[field];
        return Task.FromResult(node?.Deserialize<JsonElement>() ?? SyncEntities.Json(default(string)));
    }

    public async Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
    {
        var line = (LineRef)row;
        if (field == "budget")
        {
            // Move the line's JSON into its new budget's lines array if that budget exists on this side.
            var target = (await BudgetsAsync(db, cancel)).FirstOrDefault(r => r.Uid == value.GetGuid());
            if (target is null || target == line.Budget)
                return;
            // The old budget is written first so the line is detached from its array there,
            // because a JsonNode that still has a parent cannot be added to another array.
            JsonNode? moved = null;
            Write(line.Budget, record =>
            {
                var lines = (JsonArray)record["lines"]!;
                moved = lines.OfType<JsonObject>().First(l => l["uid"]?.GetValue<string>() == line.Uid.ToString());
                lines.Remove(moved);
            });
            Write(target, record => (record["lines"] ??= new JsonArray()).AsArray().Add(moved));
            line.Budget = target;
            return;
        }
        // Any other field overwrites its value in place, and the cast and First throw if the
        // budget has no lines array or no line with this uid.
        Write(line.Budget, record =>
            ((JsonArray)record["lines"]!).OfType<JsonObject>()
                .First(l => l["uid"]?.GetValue<string>() == line.Uid.ToString())[field] = JsonNode.Parse(value.GetRawText()));
    }

    public void Remove(TrailDb db, object row)
    {
        // Rows that aren't a LineRef, such as the bare line CreateAsync returns when its budget is
        // missing, are ignored, and a line that is already gone is left alone.
        if (row is not LineRef line)
            return;
        Write(line.Budget, record =>
        {
            var lines = (JsonArray)record["lines"]!;
            var node = lines.OfType<JsonObject>().FirstOrDefault(l => l["uid"]?.GetValue<string>() == line.Uid.ToString());
            if (node is not null)
                lines.Remove(node);
        });
    }

    private static void Write(RecordRow budget, Action<JsonObject> change)
    {
        // Each change parses the stored Json again, so an edit never works on a stale copy, and a
        // JSON null becomes an empty object. The result is sorted before it is serialized back, so
        // the lines array stays in order after every write.
        var record = JsonNode.Parse(budget.Json)?.AsObject() ?? [];
        change(record);
        BudgetLines.Sort(record);
        budget.Json = record.ToJsonString();
    }

    /// <summary>
    /// "budget" is served from the owning budget row and not from the line's JSON.
    /// </summary>
    public IReadOnlyCollection<string> Fields { get; } =
        ["budget", "position", "account", "amount", "rhythm", "startMonth", "fromMonth", "toMonth", "note", "overrides", "via"];
}
