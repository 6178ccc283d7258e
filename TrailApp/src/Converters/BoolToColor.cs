using Avalonia.Media;
using System;
using System.Globalization;
using Trail.Ui;

namespace TrailApp.Converters;

/// <summary>
/// Maps true → session red / false → sync-ready colour for the session dot;
/// no colour when the value is not a bool.
/// </summary>
public sealed partial class BoolToDotColor : global::Avalonia.Data.Converters.IValueConverter
{
    private static readonly ThemeManager Theme = AppCore.Theme;
    public object? Convert(object? value, Type type, object? parameter, CultureInfo culture)
    {
        // Non-bool input, including null, yields no brush, so the dot draws nothing.
        if (value is not bool flag) return null;
        // Prefer the application's themed brush; else fall back to the
        // palette colour.
        var resources = Avalonia.Application.Current?.Resources;
        var key = flag ? "SessionRedBrush" : "SyncReadyBrush";
        // An application resource under this key wins over the palette, so a theme can restyle the
        // dot without code changes.
        if (resources is not null && resources.TryGetResource(key, null, out var resource) && resource is IBrush resBrush)
            return resBrush;
        // Fallback only: if the palette hex fails the IsHexBrush check, null is returned rather
        // than a guessed colour.
        var hex = flag ? Theme.Palette.SessionRed : Theme.Palette.SyncReady;
        return IsHexBrush(hex) ? new SolidColorBrush(Theme.Brush(hex)) : null;
    }
    public object? ConvertBack(object? value, Type type, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// Maps true → sync "ready" (teal) / false → "warn" (amber) for the sync dot;
/// no colour when the value is not a bool.
/// </summary>
public sealed partial class BoolToSyncColor : global::Avalonia.Data.Converters.IValueConverter
{
    private static readonly ThemeManager Theme = AppCore.Theme;
    public object? Convert(object? value, Type type, object? parameter, CultureInfo culture)
    {
        // Same contract as BoolToDotColor: non-bool gives null, resource brush first, palette hex
        // second.
        if (value is not bool ready) return null;
        var resources = Avalonia.Application.Current?.Resources;
        var key = ready ? "SyncReadyBrush" : "SyncWarnBrush";
        if (resources is not null && resources.TryGetResource(key, null, out var resource) && resource is IBrush resBrush)
            return resBrush;
        var hex = ready ? Theme.Palette.SyncReady : Theme.Palette.SyncWarn;
        return IsHexBrush(hex) ? new SolidColorBrush(Theme.Brush(hex)) : null;
    }
    public object? ConvertBack(object? value, Type type, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
