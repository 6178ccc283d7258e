using System.Globalization;
using System.Resources;
using Avalonia.Markup.Xaml;

namespace TrailApp.Localization;

/// <summary>Every visible string resolves through one run-time catalog
/// in the active language.</summary>
public static class Loc
{
    /// <summary>
    /// Reassigning this takes effect for later lookups only; text already shown stays as it was.
    /// </summary>
    public static CultureInfo Culture { get; set; } = Trail.Ui.Language.FromEnvironment();

    public static CultureInfo Choose(string requested, CultureInfo system) =>
        Trail.Ui.Language.Choose(requested, system);

    static readonly ResourceManager Resources =
        new("TrailApp.Localization.Strings", typeof(Loc).Assembly);

    /// <summary>The catalog's text for the key, or the key itself when
    /// the catalog has none.</summary>
    public static string T(string key) =>
        Resources.GetString(key, Culture) ?? key;

    /// <summary>Visible text with values formatted in the active culture.</summary>
    public static string T(string key, params object[] args) =>
        string.Format(Culture, T(key), args);
}

/// <summary>Catalog text for use in XAML markup.</summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; }

    /// <summary>
    /// The text is resolved once when the markup loads and does not follow a later language change.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}
