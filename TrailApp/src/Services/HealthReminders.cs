using System.Globalization;
using Trail.Engine.Health;
using Trail.Engine.Plan;
using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>
/// Keeps the device showing what is taken: a notification on each declared
/// time, a tap on it opening the health module. Everything declared carries
/// this module's id prefix, so it is replaced or removed as a whole
/// (<see cref="Medications.Reminders"/>).
/// </summary>
public static class HealthReminders
{
    /// <summary>
    /// Every notification id starts with this, which is what ReplaceAsync clears by; changing it
    /// would leave the old ones on the device.
    /// </summary>
    public const string Prefix = "nodatrail-health-";

    public static readonly string Link = AppLink.ModuleUrl("Health");

    /// <summary>
    /// What would be scheduled: one per declared time, at its wall clock,
    /// and the list of who is due with it when the setting shows names.
    /// </summary>
    public static IReadOnlyList<DeviceNotification> For(IEnumerable<Medication> plan, string today, bool names) =>
        Medications.Reminders(plan, today, names).Select(r => new DeviceNotification(
            Prefix + r.Id,
            Loc.T("health.remind.title"),
            names
                ? Loc.T("health.remind.names", r.Time, string.Join(", ", r.Names))
                : Loc.T("health.remind.body", r.Time),
            int.Parse(r.Time[..2], CultureInfo.InvariantCulture),
            int.Parse(r.Time[3..], CultureInfo.InvariantCulture),
            r.Day,
            Link)).ToList();

    /// <summary>
    /// Puts the device in step with the plan: the listed times replace what
    /// this module showed before, and access is asked for only when there is
    /// at least one to show.
    /// </summary>
    public static async Task UpdateAsync(IEnumerable<Medication> plan, string today)
    {
        // Without device notifications nothing is scheduled and nothing fails.
        if (Platform.DeviceNotifications is not { } device)
        {
            return;
        }
        var wanted = For(plan, today, AppSettings.Load().HealthReminderNames);
        // Access is only requested when there is something to show; a refusal leaves what was
        // scheduled before in place.
        if (wanted.Count > 0 && !await device.RequestAccessAsync())
        {
            return;
        }
        // An empty list still goes through here, clearing the module's earlier notifications.
        await device.ReplaceAsync(Prefix, wanted);
    }

    /// <summary>
    /// Takes the whole module off the device.
    /// </summary>
    public static Task RemoveAsync() => Platform.DeviceNotifications?.ReplaceAsync(Prefix, []) ?? Task.CompletedTask;
}
