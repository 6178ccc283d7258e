using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Para;
using Trail.Engine.Seed;
using Trail.Engine.Travel;

namespace Trail.Data;

/// <summary>The PARA and travel boards, read out of the stored records the way a seed folder is read.</summary>
public static partial class Stores
{
    // The four PARA families a TRAIL.db carries.
    private static readonly string[] ParaFamilies = ["area", "goal", "project", "resource"];

    /// <summary>The PARA board of the stored records, with the record id of each by path.</summary>
    public static async Task<StoredPara> ParaAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "nodatrail" && ParaFamilies.Contains(r.Family))
            .OrderBy(r => r.Id).ToListAsync(cancel);
        List<T> Of<T>(string family) where T : class => [.. rows.Where(r => r.Family == family).Select(ReadPara<T>)];
        return new StoredPara(
            new ParaBoard(Of<ParaArea>("area"), Of<ParaGoal>("goal"), Of<ParaProject>("project"), Of<ParaResource>("resource")),
            rows.DistinctBy(r => r.Path).ToDictionary(r => r.Path, r => r.Uid, StringComparer.Ordinal));
    }

    /// <summary>
    /// The travel board of the stored records and notes, resolved as of <paramref name="today"/> (with the
    /// visits that entries at places add), the record id of each note by path, and the uids of each trip's
    /// list lines in stored order.
    /// </summary>
    public static async Task<StoredTravel> TravelAsync(this TrailDb db, string today, CancellationToken cancel = default,
        IEnumerable<EntryAtPlace>? visits = null)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "apertrail" && TravelFamilies.Contains(r.Family))
            .OrderBy(r => r.Id).ToListAsync(cancel);
        var notes = (await db.Notes.AsNoTracking().ToListAsync(cancel)).Select(Mapping.Raw).ToList();
        // The rows stand in for the seed's apertrail section, so the board reads them as an import does.
        var folder = new SeedFolder
        {
            Manifest = new NotesManifest
            {
                Format = SeedFolder.Format, Version = SeedFolder.SupportedVersion, Source = SeedFolder.NotesSource,
                SourceVersion = "", GeneratedAt = "", Notes = notes,
            },
            Sections = new Dictionary<string, SectionFile>(StringComparer.Ordinal)
            {
                ["apertrail"] = new SectionFile
                {
                    Format = SeedFolder.Format, Version = SeedFolder.SupportedVersion, Source = "apertrail",
                    SourceVersion = "", GeneratedAt = "",
                    Families = rows.GroupBy(r => r.Family).ToDictionary(g => g.Key,
                        g => (IReadOnlyList<FamilyEntry>)[.. g.Select(r => new FamilyEntry
                        {
                            Path = r.Path, Record = JsonDocument.Parse(r.Json).RootElement.Clone(),
                        })], StringComparer.Ordinal),
                },
            },
        };
        var board = TravelBoard.From(folder).Resolve(today, Visits.DayVisits(folder), visits);
        var lines = new Dictionary<(string TripPath, string List), IReadOnlyList<Guid>>();
        foreach (var trip in rows.Where(r => r.Family == "trip"))
        foreach (var list in TripLines.Lists)
            lines[(trip.Path, list)] = [.. TripLines.Of(trip.Json, list).Select(line => line.Uid)];
        return new StoredTravel(board,
            rows.DistinctBy(r => r.Path).ToDictionary(r => r.Path, r => r.Uid, StringComparer.Ordinal), lines);
    }
}
