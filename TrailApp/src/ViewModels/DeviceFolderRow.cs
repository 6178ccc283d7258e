using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// One row on the device-folders screen: the folder and whether the permission to
/// enumerate it is granted.
/// </summary>
public sealed class DeviceFolderRow(DeviceFolder folder, bool isGranted)
{
    public DeviceFolder Folder { get; } = folder;

    public string Label => Folder.Label;

    public string Path => Folder.Path;

    /// <summary>
    /// Fixed when the row is built; a changed grant needs a new row.
    /// </summary>
    public bool IsGranted { get; } = isGranted;

    /// <summary>
    /// How the state reads to a person who cannot see a colour — a colour-only state is
    /// not an accessible state (WCAG 1.4.1).
    /// </summary>
    public string StateText => IsGranted ? Loc.T("folders.granted") : Loc.T("folders.notGranted");
}
