using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace TrailApp.Views
{
    /// <summary>
    /// Decoder cache for image paths. Photos wider than <see cref="Widest"/> are decoded
    /// down to that width; decoding is work, it is not free, and it must not run every
    /// time a photo list is laid out again - an archive of thousands of photos visits
    /// the same paths over and over.
    /// One cache for every screen; unbounded, keyed by path. A missing or mangled
    /// file decodes to null and shows as an empty slot: a failed draw must not take
    /// the page down with it.
    /// </summary>
    public sealed class PictureConverter : IValueConverter
    {
        public static readonly PictureConverter Instance = new();

        private static readonly ConcurrentDictionary<string, Bitmap?> Cache = new();

        public const int Widest = 2400;

        public Object? Convert(Object? value, Type targetType, Object? parameter, CultureInfo culture) =>
            value is String file && file.Length > 0 && File.Exists(file)
                ? Decode(file) : null;

        /// <summary>Whether the slot's picture is already in the decoder cache.</summary>
        public static bool Decoded(String? file, out Bitmap? bitmap)
        {
            bitmap = null;
            // An empty or missing path counts as decoded with a null bitmap, so callers have
            // nothing to wait for on a slot that will never show a picture.
            return file == null || file.Length == 0 || !File.Exists(file)
                ? true : Cache.TryGetValue(file, out bitmap);
        }

        public static Bitmap? Decode(String file) =>
            Cache.GetOrAdd(file, static path =>
            {
                try
                {
                    using var stream = File.OpenRead(path);
                    var bitmap = new Bitmap(stream);
                    // Photos at or under the limit are kept at full size.
                    if (bitmap.PixelSize.Width <= Widest) return bitmap;
                    bitmap.Dispose();
                    // The first decode consumed the stream, so it is rewound to decode again from
                    // the start at the capped width.
                    stream.Position = 0;
                    return Bitmap.DecodeToWidth(stream, Widest, BitmapInterpolationMode.HighQuality);
                }
                catch (Exception) { return null; }
            });

        public Object? ConvertBack(Object? value, Type targetType, Object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
