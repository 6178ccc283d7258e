namespace TrailApp.Localization;

/// <summary>Catalog lookups written on the key itself: <c>"error.folderInUse".T()</c>.</summary>
public static class LocText
{
    /// <summary>The catalog's text for the key, or the key where the catalog has none.</summary>
    public static string T(this string key) => Loc.T(key);

    /// <summary>The catalog's text for the key with its values filled in.</summary>
    public static string T(this string key, params object[] args) => Loc.T(key, args);
}
