using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TrailApp.Views;

/// <summary>
/// The brush of a chart segment or line: its colour key resolved against the active theme's
/// `Segment{Key}Brush`, the way <see cref="CalendarBrush"/> resolves calendar keys, else the key read
/// as a colour name ("cyan", "orange" ...). Null for an empty or unknown key, so a caller falls back
/// to its own colour.
/// </summary>
public sealed class SegmentBrush : IValueConverter
{
    public static readonly SegmentBrush Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value?.ToString() is not { Length: > 0 } key || Application.Current is not { } app)
            return null;
        string name = $"Segment{char.ToUpperInvariant(key[0])}{key[1..]}Brush";
        if (app.TryGetResource(name, app.ActualThemeVariant, out var resource)) return resource;
        return Color.TryParse(key, out var colour) ? new ImmutableSolidColorBrush(colour) : null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
