/*
 * Six settings sections; Devices is zero and so the default.
 */
namespace TrailApp.ViewModels;

public enum SettingsSection
{
    Devices = 0,
    Backup = 1,
    Licence = 2,
    Places = 3,
    Brand = 4,
    About = 5,
}
