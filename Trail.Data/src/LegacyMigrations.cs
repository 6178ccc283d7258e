using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>Names the migrations the rename put away.</summary>
internal static class LegacyMigrations
{
    /// <summary>The one migration that survives.</summary>
    public const string Baseline = "20261126061447_Baseline";

    /// <summary>What has to be in the history, in the order the dates put it in.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "20260925131238_Initial", "20260925150251_FullExport", "20260925153225_PlanSync", "20260925161957_LedgerSync",
        "20260925170508_MoneySync", "20260925205053_ParaSync", "20260926051934_TripSync", "20260926120902_HouseholdSettings",
        "20260928054307_FoodRecords", "20261001153759_ContactSpheres", "20261002094320_EntryCalendars",
        "20261011043257_EntryAlerts", "20261011054026_TaskTimes", "20261012035842_ContactDetails",
        "20261015130000_DefectModules", "20261015145050_ContactPhoto", "20261119150949_ContactOrderDiscount",
    ];

    /// <summary>
    /// Ordinal comparison, matching the checks in Applied and Rename.
    /// </summary>
    private static readonly HashSet<string> Old = new(All, StringComparer.Ordinal);

    public static bool IsOld(string migration) => Old.Contains(migration);

    /// <summary>The migrations applied to the database, with a complete old history read as the baseline.</summary>
    public static IReadOnlyList<string> Applied(TrailDb db, string file) =>
        Applied(db.Database.GetAppliedMigrations().ToList(), file);

    /// <summary>
    /// The overload above, over the ids themselves. A history that holds old ids but not exactly the whole old list is
    /// outdated.
    /// </summary>
    public static IReadOnlyList<string> Applied(IReadOnlyList<string> applied, string file)
    {
        // A history with no old ids is returned unchanged.
        if (!applied.Any(IsOld)) return applied;

        // Old ids must match the full list exactly and in order; otherwise the error names the
        // last old id that was applied.
        if (!applied.SequenceEqual(All, StringComparer.Ordinal))
            throw new OutdatedDatabaseException(file, applied.Where(IsOld).Last());

        // A complete old history counts as the baseline alone, so no other migration ids are
        // reported.
        return [Baseline];
    }

    /// <summary>Relabels a history in place, and checks nothing else in it.</summary>
    public static void Rename(TrailDb db)
    {
        // Anything but the full old list, in order, is left as it is.
        if (!db.Database.GetAppliedMigrations().ToList().SequenceEqual(All, StringComparer.Ordinal)) return;

        using var transaction = db.Database.BeginTransaction();

        // The product version of the last old migration is carried over to the baseline row; First
        // throws if that row is missing.
        var version = db.Database.SqlQueryRaw<string>(
            "SELECT ProductVersion AS Value FROM __EFMigrationsHistory WHERE MigrationId = {0}", All[^1])
            .AsEnumerable().First();

        // Delete and insert share the transaction, so a failure between them leaves the old
        // history in place.
        db.Database.ExecuteSqlRaw("DELETE FROM __EFMigrationsHistory");
        db.Database.ExecuteSqlRaw(
            "INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ({0}, {1})", Baseline, version);

        transaction.Commit();
    }
}
