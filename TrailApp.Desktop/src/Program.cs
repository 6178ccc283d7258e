using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

using TrailApp.Services;

namespace TrailApp.Desktop;

internal sealed class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The desktop carries the support line: the business space, its tickets and the brand.
        Platform.Support = true;

        // A command on the command line runs instead of the window.
        {
            // Commands take the folder lock themselves and return before the Keychain store is
            // installed, so on macOS the command line runs without the Keychain-backed secret.
            var command = Cli.Run(args);
            if (command is { } code) return code;
        }

        if (OperatingSystem.IsMacOS())
            Platform.Secret = service => new MacSecretItem(SealedSpace.ForThisFolder(service!));
        else
            Platform.Secret = service => new FileSecretItem(SealedSpace.ForThisFolder(service!));

        // The device's own services have no native door on any desktop: each is a stand-in's file.
        Platform.DeviceHealth = new FileDeviceHealth();
        Platform.DeviceNotifications = new FileDeviceNotifications();
        Platform.DeviceContacts = new FileDeviceContacts();
        Platform.DeviceCalendars = new FileDeviceCalendars();
        Platform.DeviceReminders = new FileDeviceReminders();

        // Held for as long as the window runs.
        FolderLock.TakeForApp();

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
