using System;
using System.Globalization;
using Avalonia.Media;

namespace TrailApp.Converters;

/// <summary>
/// Takes a string which may be a hex colour (#RRGGBB or #AARRGGBB) or a resource key.
/// Returns null for a null/whitespace value or when no matching brush resource is found.
/// </summary>
public class StringToColorConverter : global::Avalonia.Data.Converters.IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || value is not string colour || string.IsNullOrWhiteSpace(colour))
            return null;

        // Only "#" plus 6 or 8 digits is parsed as a colour; "#FFF" or "#12345" falls through and
        // is looked up as a resource key.
        if (colour.StartsWith('#') && colour.Length is 7 or 9)
        {
            return new SolidColorBrush(Avalonia.Media.Color.Parse(colour));
        }

        if (!string.IsNullOrEmpty(colour))
        {
            var resources = Avalonia.Application.Current?.Resources;
            // A resource that exists but is not a brush yields null through the as-cast.
            if (resources is not null && resources.TryGetResource(colour, null, out var resource))
                return resource as IBrush;
        }

        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
