using System.Globalization;

namespace Trail.Ui;

/// <summary>The language the interface starts in: the one asked for where it names a culture, else the system's.</summary>
public static class Language
{
    /// <summary>The language of the user's system, as the environment gives it.</summary>
    public static CultureInfo FromEnvironment() => Choose("", CultureInfo.CurrentUICulture);

    /// <summary>
    /// The requested culture when it is a name .NET knows; a blank or unknown name falls back to the system's.
    /// </summary>
    public static CultureInfo Choose(string requested, CultureInfo system)
    {
        if (string.IsNullOrWhiteSpace(requested)) return system;
        try
        {
            return CultureInfo.GetCultureInfo(requested.Trim());
        }
        catch (CultureNotFoundException)
        {
            return system;
        }
    }
}
