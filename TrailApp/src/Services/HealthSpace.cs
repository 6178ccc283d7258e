using Trail.Engine.Plan;
using TrailApp.Localization;

namespace TrailApp.Services;

/// <summary>
/// The health book's sealed place, with its own folder and unlock reason.
/// </summary>
public static class HealthSpace
{
    /// <summary>
    /// The keychain service name the store key lives under.
    /// </summary>
    public const string DefaultKeychainService = "NODAtrail Gesundheit";

    /// <summary>
    /// The unlock reason and folder are read when needed, so a language change or moved folder is
    /// picked up.
    /// </summary>
    public static readonly SealedSpace Space = new(
        "health", DefaultKeychainService, () => Loc.T("health.unlockReason"), () => BackupService.HealthFolder);

    /// <summary>
    /// Whether the book shows in this install at all — the space offers it
    /// and this is not the store build.
    /// </summary>
    public static bool IsOffered => Space.IsOffered && !Platform.Store;

    public static bool IsSetUp => Space.IsSetUp;

    public static Workspace? Current => Space.Current;

    public static bool IsUnlocked => Space.IsUnlocked;
}
