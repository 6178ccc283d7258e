/*
 * Loads the business lists from Setting rows and turns one list back into the fields stored for
 * it. BusinessListsAsync maps each list name to its setting uid and fetches the matching rows in
 * one untracked query. It then parses each name's row value, which is null when the name has no
 * row. FieldsOf gives the name and value pair to write back.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Business;
using Trail.Engine.Ledger;

namespace Trail.Data;

// The business lists, each kept in a Setting row under its own name.
public static class BusinessListStore
{
    public static async Task<BusinessListSet> BusinessListsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        // Keyed by uid so that the query's filter can use the keys directly.
        Dictionary<Guid, string> uids = BusinessLists.All.ToDictionary(Mapping.SettingUid);
        List<SettingRow> rows = await db.Settings.AsNoTracking()
            .Where(s => uids.Keys.Contains(s.Uid))
            .ToListAsync(cancel);

        // A list with no row is parsed from nothing.
        Dictionary<string, BusinessList> lists = new(StringComparer.Ordinal);
        foreach (string name in BusinessLists.All)
        {
            SettingRow? row = rows.FirstOrDefault(r => r.Uid == Mapping.SettingUid(name));
            lists[name] = BusinessLists.Parse(name, row?.ValueJson);
        }
        return new BusinessListSet(lists);
    }

    public static Dictionary<string, JsonElement> FieldsOf(BusinessList list) => new(StringComparer.Ordinal)
    {
        ["name"] = JsonSerializer.SerializeToElement(list.Name),
        ["value"] = BusinessLists.Value(list),
    };
}
