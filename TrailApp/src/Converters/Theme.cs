using Avalonia.Media;

namespace Trail.Ui;

/// <summary>What the whole interface shares: its theme.</summary>
public static class AppCore
{
    public static ThemeManager Theme { get; } = new();
}

/// <summary>The theme's palette, and the colour each of its hex values stands for.</summary>
public sealed class ThemeManager
{
    public ThemePalette Palette { get; } = new();

    /// <summary>The colour a palette entry names.</summary>
    public Color Brush(string hex) => Color.Parse(hex);
}

/// <summary>The status colours, as hex, matching the brushes of TrailApp.axaml.</summary>
public sealed class ThemePalette
{
    /// <summary>A session open: the alert red.</summary>
    public string SessionRed { get; init; } = "#b05a5a";
    /// <summary>Sync ready: the teal.</summary>
    public string SyncReady { get; init; } = "#5a8a8b";
    /// <summary>Sync needs a look: the clay amber.</summary>
    public string SyncWarn { get; init; } = "#9a7f30";
}
