using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Ledger;

namespace Trail.Data;

/// <summary>
/// Retirement plans and their lines as records: one record of the family <c>retirementPlan</c> per plan and
/// one of <c>retirementLine</c> per line, a line naming its plan's uid in <c>plan</c>.
/// </summary>
public static class RetirementStore
{
    public const string PlanFamily = "retirementPlan";
    public const string LineFamily = "retirementLine";
    public const string Source = "app";

    /// <summary>The fields a plan record holds.</summary>
    public static readonly string[] PlanFields =
        ["title", "firstYear", "years", "person1", "person2", "currency", "groupDepth", "opening", "wealth", "mortgages", "wealthMap", "note"];

    /// <summary>The fields a line record holds; its id is the record's uid.</summary>
    public static readonly string[] LineFields =
    [
        "plan", "kind", "person", "group", "title", "amount", "rhythm", "thirteenth", "fromYear", "fromMonth", "toYear",
        "toMonth", "change", "overrides", "into", "from", "mortgage", "converts", "converted", "note", "order",
    ];

    // Kinds, rhythms and wealth groups are written by name, so a stored record reads the same after the enums grow.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>A plan as record fields: every name in <see cref="PlanFields"/>.</summary>
    public static Dictionary<string, JsonElement> PlanValues(RetirementPlanInfo plan) => Values(plan, PlanFields);

    /// <summary>A line as record fields, with the uid of the plan it belongs to.</summary>
    public static Dictionary<string, JsonElement> LineValues(Guid plan, RetirementLine line)
    {
        var values = Values(line, LineFields);
        values["plan"] = JsonSerializer.SerializeToElement(plan.ToString());
        return values;
    }

    private static Dictionary<string, JsonElement> Values<T>(T value, string[] fields)
    {
        var all = JsonSerializer.SerializeToElement(value, Json);
        return fields.ToDictionary(name => name,
            name => all.TryGetProperty(name, out var field) ? field.Clone() : JsonSerializer.SerializeToElement((string?)null),
            StringComparer.Ordinal);
    }

    /// <summary>Every plan in title order, each with its lines in their order. A record that can't be read is
    /// skipped, and so is a line whose plan is not there.</summary>
    public static async Task<IReadOnlyList<StoredRetirementPlan>> RetirementPlansAsync(TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == PlanFamily || r.Family == LineFamily)
            .Select(r => new { r.Uid, r.Family, r.Json })
            .ToListAsync(cancel);
        var plans = new List<(Guid Uid, RetirementPlanInfo Plan)>();
        var lines = new List<(Guid Plan, RetirementLine Line)>();
        foreach (var row in rows)
        {
            try
            {
                if (row.Family == PlanFamily)
                {
                    if (JsonSerializer.Deserialize<RetirementPlanInfo>(row.Json, Json) is { } plan) plans.Add((row.Uid, plan));
                }
                else if (JsonDocument.Parse(row.Json).RootElement is { ValueKind: JsonValueKind.Object } root
                         && root.TryGetProperty("plan", out var owner) && Guid.TryParse(owner.GetString(), out var planUid)
                         && root.Deserialize<RetirementLine>(Json) is { } line)
                    lines.Add((planUid, line with { Id = row.Uid }));
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { /* skipped, not a failed screen */ }
        }
        return [.. plans.OrderBy(p => p.Plan.Title, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Uid)
            .Select(p => new StoredRetirementPlan(p.Uid, p.Plan,
                [.. lines.Where(l => l.Plan == p.Uid).Select(l => l.Line).OrderBy(l => l.Order)]))];
    }
}
