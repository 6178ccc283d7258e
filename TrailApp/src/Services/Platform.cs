namespace TrailApp.Services;

/// <summary>
///     The app's doors into the machine it is running on: its folders, its system apps, and its keychain,
///     each set by the head running on that platform.
/// </summary>
public static class Platform
{
    /// <summary>The app's own folders; null where there are none.</summary>
    public static IPlatformFolders? Folders { get; set; }

    /// <summary>Opens a file in its own app; false where it cannot be opened.</summary>
    public static Func<string, Task<bool>>? OpenFile { get; set; }

    /// <summary>Opens a folder in the system's file manager; false where it cannot be opened.</summary>
    public static Func<string, Task<bool>>? OpenFolder { get; set; }

    /// <summary>The system's own calendars; null where the machine has none this can reach.</summary>
    public static IDeviceCalendars? DeviceCalendars { get; set; }

    /// <summary>The system's reminders; null where there are none this can reach.</summary>
    public static IDeviceReminders? DeviceReminders { get; set; }

    /// <summary>The system's notifications; null where the machine has none this can use.</summary>
    public static IDeviceNotifications? DeviceNotifications { get; set; }

    /// <summary>The system's health data; null where there is none this can reach.</summary>
    public static IDeviceHealth? DeviceHealth { get; set; }

    /// <summary>The system's contacts; null where there are none this can reach.</summary>
    public static IDeviceContacts? DeviceContacts { get; set; }

    /// <summary>The head's door into its platform's keychain: native in each host, absent where the platform has none.</summary>
    public static Func<string, ISecretItem>? Secret { get; set; }

    /// <summary>
    /// Set by the head; read elsewhere, with no meaning given by this class.
    /// </summary>
    public static bool Store { get; set; }

    /// <summary>
    /// Set by the head; read elsewhere, with no meaning given by this class.
    /// </summary>
    public static bool Support { get; set; }

    /// <summary>Where this device keeps its own files: the library's parent folder and the library folder.</summary>
    public static Func<(string Parent, string Library)>? AppFolder { get; set; }

    /// <summary>The device's own name.</summary>
    public static Func<string>? DeviceName { get; set; }

    /// <summary>Whether a picked file has to be copied before use, as on iOS and Android.</summary>
    public static bool CopyPickedFiles => OperatingSystem.IsIOS() || OperatingSystem.IsAndroid();
}

/// <summary>A read the keychain would not give an answer to.</summary>
/// <param name="message">what failed.</param>
/// <param name="status">the keychain's own code for it, where the platform gave one.</param>
public sealed class SecretRefusedException(string message, int? status = null) : Exception(message)
{
    /// <summary>The status behind it, where there was one.</summary>
    public int? Status { get; } = status;

    /// <summary>What it is reported as, with the code if there is one.</summary>
    public string Shown => TrailApp.Localization.Loc.T("safe.refused") + (Status is { } code ? $" ({code})" : "");
}
