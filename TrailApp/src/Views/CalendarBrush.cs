using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TrailApp.Views;

/// <summary>
/// The brush a calendar background resource holds: a string key resolved against the active theme's
/// `Calendar{Key}Brush` (`Calendar` + the key with its first letter upper-cased).
/// Falls back to UnsetValue for an empty key, before an application exists or for an unknown key, so a
/// binding over either simply keeps no background.
/// </summary>
public sealed class CalendarBrush : IValueConverter
{
    public static readonly CalendarBrush Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string key || key.Length == 0 || Application.Current is not { } app)
            return AvaloniaProperty.UnsetValue;
        // Only the first letter is upper-cased and the rest is kept as written, so "weekend" looks
        // up CalendarWeekendBrush.
        string name = $"Calendar{char.ToUpperInvariant(key[0])}{key[1..]}Brush";
        // The lookup goes through the active theme variant, so the brush follows the current light
        // or dark theme.
        return app.TryGetResource(name, app.ActualThemeVariant, out var resource)
            ? resource! : AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// Conversion is one-way; a brush never maps back to a key.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
