namespace Trail.Engine.Business;

/// <summary>
/// The names the defect sheet draws its dropdowns from, checked against the values the
/// defects carry: «a defect carries a value the table does not list».
/// </summary>
public static class DefectLists
{
    /// <summary>Each name-backed defect list against what it holds — the distinct values in use that
    /// the table does not list. <c>module</c> drew no Word dropdown to diverge from, so it is no name.</summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<string> Unlisted)> Missing(BusinessListSet lists, IEnumerable<Defect> defects)
    {
        var all = defects.ToList();
        var found = new List<(string, IReadOnlyList<string>)>();
        void Check(string name, params Func<Defect, string?>[] values)
        {
            // Every name checked below must be present in the set, as the indexer is read without
            // a fallback.
            var list = lists[name];
            // Risk values from all three risk columns pool into one list, so one unlisted value is
            // reported once for the three.
            var extra = all.SelectMany(d => values.Select(v => v(d)))
                .OfType<string>().Select(v => v.Trim())
                .Where(v => v.Length > 0 && !list.Knows(v))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Lists whose values are all known are left out, so an empty result means nothing
            // diverges.
            if (extra.Count > 0) found.Add((name, extra));
        }

        Check("business.defectStatuses", d => d.Status);
        Check("business.defectPrios", d => d.Prio);
        Check("business.risks", d => d.ProductRisk, d => d.BusinessRisk, d => d.ImplementationRisk);
        Check("business.occurrences", d => d.Occurrence);
        return found;
    }
}
