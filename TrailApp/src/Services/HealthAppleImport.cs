using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Trail.Data;
using Trail.Engine.Health;

namespace TrailApp.Services;

/// <summary>Brings readings from Apple Health into the local store.
/// <para>New readings are added. A reading already held, or one of the user's own at the same moment, is filled in
/// from Health's. Readings that Health has deleted are taken out. The anchors of each pass are kept in a state file,
/// so the next pass reads only what came after.</para></summary>
public static class HealthAppleImport
{
    /// <summary>What a pass did: readings added, held readings filled in, and Health's readings removed.</summary>
    public sealed record Result(int Added, int Filled, int Removed);

    /// <summary>The anchors of the last pass, by source.</summary>
    private sealed class State
    {
        public Dictionary<string, string> Anchors { get; set; } = new();

        /// <summary>The sources the anchors were read for.</summary>
        public List<string> Sources { get; set; } = new();
    }

    private static string StateFile => Path.Combine(HealthSpace.Space.Folder, "applehealth.json");

    private static State Load()
    {
        try
        {
            // A missing or unreadable file gives an empty state, so the read starts from the
            // default start date.
            return File.Exists(StateFile)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile)) ?? new State()
                : new State();
        }
        catch (JsonException) { return new State(); }
    }

    /// <summary>Deletes the saved state, so the next pass starts from the beginning.</summary>
    public static void Forget()
    {
        // The sources are forgotten as well, so any source list starts over.
        if (File.Exists(StateFile)) File.Delete(StateFile);
    }

    public static async Task<Result> ReadAsync(Workspace space, IDeviceHealth device,
        IReadOnlyList<string> sources, IReadOnlyList<Reading> held,
        Guid person, string today)
    {
        var state = Load();
        // Sorted ordinally so the same set of sources, given in any order, compares equal to the
        // saved list and keeps the anchors.
        var chosen = sources.Order(StringComparer.Ordinal).ToList();

        // A change in the chosen sources drops the anchors, so the next read starts over from the default start date.
        if (!state.Sources.SequenceEqual(chosen)) state = new State { Sources = chosen };

        var batch = await device.ReadAsync(state.Anchors,
            DateTimeOffset.ParseExact(AppleHealth.DefaultStart(today), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal));

        // The held readings by id, and those that did not come from Health.
        var byId = held.ToDictionary(r => r.Id);
        // Taken once before the loop, so a reading added in this pass is never a partner for a
        // later one.
        var own = held.Where(r => r.Source != "health").ToList();
        var added = 0; var filled = 0; var removed = 0;

        // Only samples from the chosen sources are read in, though the anchors still move past all
        // of them.
        foreach (var (uuid, read) in AppleHealth.ToReadings(
                     batch.Samples.Where(s => chosen.Contains(s.Source)), person))
        {
            var id = HealthStore.AppleReadingId(uuid);
            if (byId.TryGetValue(id, out var had))
            {
                // Already held: filled in from the new reading.
                if (AppleHealth.Fill(had, read) is Reading changed)
                {
                    await HealthData.SaveReadingAsync(space, changed, had);
                    filled++;
                }
                continue;
            }

            // One of her own by the same moment is read in as one reading made of both, not kept beside it twice.
            var partner = own.Where(r => OmronCsv.IsSame(r, read, read.Moment, read.Moment))
                .OrderBy(r => (r.Moment - read.Moment).Duration())
                .FirstOrDefault();
            if (partner is not null)
            {
                if (AppleHealth.Fill(partner, read) is Reading combined)
                {
                    await HealthData.SaveReadingAsync(space, combined, partner);
                    filled++;
                }
                continue;
            }

            // A reading with a problem is skipped.
            if (Readings.Problem(read) is not null) continue;

            // The id comes from Health's sample, so a later pass finds this reading in the held
            // list and fills it in rather than adding it again.
            await HealthData.SaveReadingAsync(space, read with { Id = id }, null);
            added++;
        }
        // Deletions run after the adds, so a reading added in this pass and deleted in the same
        // batch is taken out again.
        foreach (var uuid in batch.Deleted)
        {
            var id = HealthStore.AppleReadingId(uuid);
            // Only readings that came from Health are taken out.
            if (byId.TryGetValue(id, out var existing) && existing.Source == "health")
            {
                await HealthData.DeleteReadingAsync(space, id);
                removed++;
            }
        }

        // Anchors are saved only after every add, fill and delete has run; if any step throws, the
        // old anchors stay and the next pass reads the same batch again.
        state.Anchors = new Dictionary<string, string>(batch.Anchors);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
        return new Result(added, filled, removed);
    }
}
