using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Trail.Engine.Processes;
using Trail.Licensing;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>
/// The licences this machine holds, turned into what may be written here.
/// <see cref="Trail.Licensing.LicenseEvaluator"/> says which features the app
/// has; this is everything around it - where the files live, which folders
/// they are read from and written to, and the trial clock. The latest day is
/// <em>recorded</em> in settings and only ever moves forward.
/// </summary>
public static class Licences
{
    /// <summary>The last evaluation, kept until <see cref="Refresh"/> is called.</summary>
    private static Entitlements? _current;

    /// <summary>
    /// A licence for tests and nothing else. While set, it is answered in
    /// place of anything read from disk.
    /// </summary>
    internal static Entitlements? Pinned { get; set; }

    /// <summary>
    /// What this machine's folders grant. The store build evaluates each
    /// time; otherwise the result is kept until refreshed.
    /// </summary>
    public static Entitlements Current =>
        Pinned ?? (Platform.Store ? Evaluate() : _current ??= Evaluate());

    /// <summary>Call when the set of folders changes - a space joined or left,
    /// or a licence file was added or removed.</summary>
    public static void Refresh() => _current = Evaluate();

    /// <summary>True while the feature may be written. Always true when
    /// licences are not enforced; a null feature asks whether the always
    /// included part may be written.</summary>
    public static bool MayWrite(string? feature) =>
        !Enforcing || (feature is null ? Current.AlwaysIncluded : Current.MayWrite(feature));

    /// <summary>What a refusal says. On the store build the store's own text;
    /// otherwise the licensed message as given.</summary>
    public static string Refusal(string? licensed) =>
        Platform.Store ? Loc.T("licence.store.refused") : licensed;

    /// <summary>True when anything may be written at all.</summary>
    public static bool WritesAtAll => MayWrite(null);

    /// <summary>True when any device in the spaces has moved past being
    /// offered - read from the spaces on every call.</summary>
    public static bool InHousehold =>
        AppServices.Spaces.Any(static space => space.Device.Status != DeviceStatus.Alone);

    /// <summary>
    /// True when a module's feature is held - <see cref="MayWrite(String)"/>
    /// asked by the feature <see cref="FeatureOf"/> gives the module.
    /// </summary>
    public static bool MayWrite(Module module) => MayWrite(FeatureOf(module));

    /// <summary>
    /// The feature a stored entity is paid under, or null when it is free.
    /// </summary>
    public static string? FeatureOfEntity(string entity) => entity switch
    {
        "task" => "plan",
        "area" or "goal" or "project" or "resource" or "documents"
            => "para",
        "bill" or "posting" or "account" or "taxYear" or "product" or "purchase" or "receipts"
            or "recurring" or "budget" or "budgetLine" or "accountStatements" or "retirementPlan"
            or "retirementLine" or "productOffer" or "shoppingList" or "shoppingItem"
            => "finance",
        "meal" or "mealEntry" or "mealOrder" or "mealDelivery" => "food",
        "trip" or "city" or "tripLeg" or "booking" or "country" or "vehicle"
            or "tripStop" or "tripNight" or "excursion" or "state" or "place"
            => "trips",
        "ticket" or "defect" or "ticketComment" or "defectComment" => "tickets",
        "notfall" or "notfallArea" => "notfall",
        "process" or "quickLink" or "processGroup" or "storagePlace"
            or "processStep" or "processLink" or "storagePlaceSeen"
            => "processes",
        _ => null
    };

    /// <summary>
    /// The store's writer, gated by the licences: passed through unchanged
    /// when there is none or licences are not enforced, null when nothing may
    /// be written at all, and otherwise wrapped so that each entity is checked
    /// by <see cref="Licences.MayWrite(string)"/> of its feature.
    /// </summary>
    public static IRecordWriter Gate(IRecordWriter writer)
    {
        // A null writer is returned as it is, and with enforcement off the writer goes through
        // unwrapped, so no entity is checked.
        if (writer is null || !Enforcing) return writer;
        // When nothing may be written at all the caller gets null rather than a wrapper, so it
        // must check for null before writing.
        return !WritesAtAll
            ? null!
            : new LicensedWriter(writer, entity => MayWrite(FeatureOfEntity(entity)));
    }

    /// <summary>
    /// True when the change may go in: when it brings a new writer, the
    /// writers already counted must stay below the licence's cap, if it has one.
    /// </summary>
    public static bool MayApprove(int writingNow, bool newOneWrites)
    {
        // With enforcement off, every change is approved whatever the count.
        if (!Enforcing) return true;
        // A change bringing a new writer needs the writers already counted to be below the cap:
        // with a cap of 3, two writers admit one more and three admit none. A licence with no cap
        // never refuses.
        if (newOneWrites && Current.Writers is { } cap) return writingNow < cap;
        // a change that brings no new writer is never refused for the cap
        return true;
    }

    /// <summary>
    /// A fresh folder is built on each access, over the app folder and the keys trusted at that
    /// moment, so a test that swaps the keys takes effect on the next call.
    /// </summary>
    public static LicenceFolder Folder => new(AppServices.AppFolder, Trusted);

    /// <summary>The feature a module is paid under, or null when it is free.
    /// The shopping list belongs to finance.</summary>
    public static string? FeatureOf(Module module) => module switch
    {
        Module.Plan => "plan",
        Module.Para => "para",
        Module.Finance or Module.Shopping => "finance",
        Module.Food => "food",
        Module.Trips => "trips",
        Module.Tickets => "tickets",
        Module.Notfall => "notfall",
        Module.Processes => "processes",
        _ => null
    };

    /// <summary>
    /// Where licences are <em>written</em>: the shared folder of every space
    /// that may edit. Reading takes the folders of all spaces.
    /// </summary>
    public static IReadOnlyList<string> WritableSharedFolders =>
        AppServices.Spaces.Where(space => space.CanEdit)
            .Select(space => space.Device.Profile.SharedFolder)
            .OfType<string>().Where(folder => folder.Length > 0).Distinct().ToList();

    /// <summary>
    /// Reading takes every space's folder whether or not it may edit; empty and null folders are
    /// dropped and duplicates collapse, so a folder shared by two spaces is read once.
    /// </summary>
    public static IReadOnlyList<string> SharedFolders =>
        AppServices.Spaces.Select(space => space.Device.Profile.SharedFolder)
            .OfType<string>().Where(folder => folder.Length > 0).Distinct().ToList();

    /// <summary>What this machine holds, read from the app folder and every
    /// shared folder.</summary>
    public static IReadOnlyList<License> Held() => Folder.Read(SharedFolders);

    /// <summary>
    /// New licence text is written only to folders of spaces that may edit, so a read-only space
    /// never receives a file.
    /// </summary>
    public static LicenseCheck Add(string text) => Folder.Add(text, WritableSharedFolders);

    public static Entitlements Evaluate()
    {
        // The store build skips the trial clock and the files on disk entirely; its policy depends
        // only on whether the machine has joined a household.
        if (Platform.Store) return StorePolicy.Evaluate(InHousehold);
        // Today arrives as text in yyyy-MM-dd form; ParseExact throws rather than guessing when it
        // is in any other shape, so a malformed setting fails loudly here instead of shifting the
        // trial.
        var today = DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The trial start is recorded once; the latest day seen only moves
        // forward, so setting the clock back does not win back time.
        DateOnly start = today, latest = today;
        AppSettings.UpdateWhen(settings =>
        {
            var changed = false;
            // An empty or unreadable trial start counts as absent and is replaced by today, so a
            // corrupted setting restarts the trial rather than failing the evaluation.
            if (!TryDay(settings.LicenceTrialStart, out start))
            {
                start = today;
                settings.LicenceTrialStart = Iso(today);
                changed = true;
            }
            // A recorded day later than today is kept and judged against, so turning the clock
            // back leaves the evaluation on the later day. An unreadable or earlier record is
            // overwritten with today, which is then also the latest day.
            if (TryDay(settings.LicenceLatestDay, out var recorded) && recorded > today) latest = recorded;
            else if (settings.LicenceLatestDay != Iso(today)) { settings.LicenceLatestDay = Iso(today); changed = true; }
            // Only a real change reports true, so an unchanged day and start cause no settings
            // write on each evaluation.
            return changed;
        });
#pragma warning disable TRAIL006 // a clock: which day a valid period is judged against
        // Both days come from the block above; latest is never earlier than today, and start is
        // either the recorded day or today when none was readable.
        return LicenseEvaluator.Evaluate(Held(), Clock.AddCompatibility, latest, start);
#pragma warning restore TRAIL006
    }

    private static bool TryDay(string text, out DateOnly day) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);

    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>True where the licences decide what may be written.</summary>
    public static bool Enforcing { get; } = true;

    /// <summary>The keys a licence folder verifies against. Tests swap one in.</summary>
    internal static IReadOnlyDictionary<string, string> Trusted { get; set; } = TrustedKeys.Production;
}

/// <summary>
/// A write that held no grant for its feature - thrown where a path reached
/// the store without asking first. Carries both the entity and the feature.
/// </summary>
public sealed class UnlicensedException(string entity, string? feature)
    : InvalidOperationException($"No licence grant held for {entity} (feature {feature}).")
{
    /// <summary>The feature the licence would have to grant.</summary>
    public string Feature { get; } = feature;

    /// <summary>
    /// The stored entity name the refused write was for.
    /// </summary>
    public string Entity { get; } = entity;
}

/// <summary>
/// A writer over another, permitting exactly what the entitlement permits
/// and refusing the rest as <see cref="UnlicensedException"/> - backstopping
/// a path that reached the store without its feature's check.
/// </summary>
public sealed class LicensedWriter(IRecordWriter inner, Func<string, bool> mayWrite) : IRecordWriter
{
    /// <summary>The writer this one wraps.</summary>
    public IRecordWriter Inner { get; } = inner;

    public Task<Guid> AddAsync(string entity, IReadOnlyDictionary<string, System.Text.Json.JsonElement> values, CancellationToken cancel = default)
    {
        // The check runs before the inner writer is touched, so a refused write reaches nothing
        // underneath and throws synchronously, not as a faulted task.
        if (!mayWrite(entity)) throw Refused(entity);
        return inner.AddAsync(entity, values, cancel);
    }

    public Task EditAsync(string entity, Guid uid, IReadOnlyDictionary<string, System.Text.Json.JsonElement> values, CancellationToken cancel = default)
    {
        if (!mayWrite(entity)) throw Refused(entity);
        return inner.EditAsync(entity, uid, values, cancel);
    }

    public Task DeleteAsync(string entity, Guid uid, CancellationToken cancel = default)
    {
        if (!mayWrite(entity)) throw Refused(entity);
        return inner.DeleteAsync(entity, uid, cancel);
    }

    /// <summary>
    /// An entity outside every paid feature carries a null feature in the exception.
    /// </summary>
    private static UnlicensedException Refused(string entity) =>
        new(entity, Licences.FeatureOfEntity(entity));
}

/// <summary>
/// One place's check, measured: the folder looked at, what was found there,
/// how long it took and when.
/// </summary>
public sealed record PlaceCheck(Guid Place, string Folder, PlaceState State, int Millis, DateTimeOffset At)
{
    /// <summary>True when the place has no folder set.</summary>
    public bool NotSet => Folder.Length == 0;
}

/// <summary>
/// One link checked: its path and whether it could be reached.
/// </summary>
public sealed record LinkCheck(Guid Link, string Path, LinkReach Reach);

/// <summary>
/// One answer the device measured, kept as numbers: what was asked, its
/// result, how long it took and when, and how many items were shown or
/// greyed. <see cref="IsProcess"/> is true for the result "opened".
/// </summary>
public sealed record Measurement(
    string What, string Result, int Millis, DateTimeOffset At,
    int Shown = 0, int Greyed = 0)
{
    /// <summary>
    /// Only the exact, case-sensitive result "opened" counts as a process.
    /// </summary>
    public bool IsProcess => Result == "opened";
}
