/*
 * Lays out one image as a single slice scaled to the width, or as a dashed placeholder when the
 * file is missing or cannot be decoded. The height follows the image's aspect ratio but is capped
 * by maxHeight and by 80% of Block.PageRoom, which Paper.Pages sets before laying out, so the
 * picture fits on one page. Decoded images are cached by path.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>A raster image clipped to rounded corners.</summary>
public sealed class Picture(string file, float radius = 2 * Mm, float? maxHeight = null) : Block
{
    public override IReadOnlyList<Slice> Slices(float width)
    {
        var image = Load(file);
        if (image is null)
        {
            // A dashed 3:2 frame stands in for a picture that cannot be loaded.
            var empty = width * 2f / 3f;
            return [new Slice(empty, (canvas, left, top) =>
            {
                using var rule = new SKPaint
                {
                    Color = Inks.Rule, IsStroke = true, StrokeWidth = 0.5f, IsAntialias = true,
                    PathEffect = SKPathEffect.CreateDash([3f, 2f], 0)
                };
                canvas.DrawRoundRect(new SKRect(left + .25f, top + .25f, left + width - .25f, top + empty - .25f), radius, radius, rule);
            })];
        }
        var w = width;
        // A 1200 by 800 image at width 180 is 120 high. Past the limit both sides shrink by the
        // same factor, so a height of 300 against a limit of 200 gives 120 wide and 200 high.
        var h = width * image.Height / image.Width;
        var limit = Math.Min(maxHeight ?? float.MaxValue, PageRoom * 0.8f);
        if (h > limit)
        {
            w = w * limit / h;
            h = limit;
        }
        return [new Slice(h, (canvas, left, top) =>
        {
            using var region = new SKRoundRect(new SKRect(left, top, left + w, top + h), radius, radius);
            canvas.Save();
            canvas.ClipRoundRect(region, antialias: true);
            canvas.DrawImage(image, region.Rect,
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            canvas.Restore();
        })];
    }

    // Resizing is the expensive part, so each picture is resized once and the result kept.
    static readonly ConcurrentDictionary<string, SKImage> Cache = new();

    static SKImage? Load(string file)
    {
        // Missing files return before the cache is touched, so they are looked for again on each
        // call. A decode failure or an exception inside the factory stores null for that path.
        if (String.IsNullOrEmpty(file) || !File.Exists(file)) return null;
        return Cache.GetOrAdd(file, path =>
        {
            try
            {
                using var bitmap = SKBitmap.Decode(path);
                if (bitmap is null) return null;
                // More pixels than the page can show are cost, not detail.
                if (bitmap.Width <= 1800) return SKImage.FromBitmap(bitmap);
                var scaled = bitmap.Resize(
                    new SKImageInfo(1800, (int)Math.Round(bitmap.Height * 1800.0 / bitmap.Width)),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                return SKImage.FromBitmap(scaled ?? bitmap);
            }
            catch (Exception)
            {
                return null;
            }
        });
    }
}
