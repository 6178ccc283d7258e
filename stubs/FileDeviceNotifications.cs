// Stand-in for the device's notifications (Platform.DeviceNotifications), which a desktop lacks: what would be
// scheduled on the device is kept in notifications.json (DeviceFile), where the user can see it.

using TrailApp.Services;

namespace TrailApp.Desktop;

/// <summary>The scheduled notifications as one file, a list of them.</summary>
internal sealed class FileDeviceNotifications : IDeviceNotifications
{
    private readonly DeviceFile<List<DeviceNotification>> _file = new("notifications.json");

    public Task<bool> RequestAccessAsync() => Task.FromResult(true);

    /// <summary>Those whose id starts with the prefix give way to the new ones; the rest stay.</summary>
    public Task ReplaceAsync(string prefix, IReadOnlyList<DeviceNotification> notifications)
    {
        _file.Write([.. _file.Read().Where(n => !n.Id.StartsWith(prefix, StringComparison.Ordinal)), .. notifications]);
        return Task.CompletedTask;
    }
}
