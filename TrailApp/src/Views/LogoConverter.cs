using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace TrailApp.Views;

/// <summary>
/// Stored image bytes rendered as a Bitmap, or null when there are none or they don't decode.
/// The decode is cached per byte array in a ConditionalWeakTable, so a cached Bitmap lives only as
/// long as the array it came from.
/// </summary>
public sealed class LogoConverter : IValueConverter
{
    public static readonly LogoConverter Instance = new();

    static readonly ConditionalWeakTable<byte[], Bitmap> Decoded = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null, non-byte values and empty arrays all give null without reaching the cache.
        if (value is not byte[] bytes || bytes.Length == 0) return null;
        // The cache is keyed on the array instance, not its contents, so equal bytes held in a new
        // array decode again.
        return Decoded.GetValue(bytes, static b =>
        {
            // The stream is disposed as soon as the constructor returns, so the Bitmap has to be
            // fully decoded by then.
            try { using var stream = new MemoryStream(b); return new Bitmap(stream); }
            catch (Exception) { return null!; }   // a corrupt image shows nothing
        });
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
