/*
 * Requests notification access and replaces notifications, given a prefix and a list.
 */
namespace TrailApp.Services;

public interface IDeviceNotifications
{
    Task<bool> RequestAccessAsync();
    Task ReplaceAsync(string prefix, IReadOnlyList<DeviceNotification> notifications);
}
