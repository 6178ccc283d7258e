using SkiaSharp;
using Trail.Print.Layout;

// Block primitives the print layer's own sheets need that the generic layout
// row doesn't give: faint fills and clipping.

namespace Trail.Print.Sheets;

/// <summary>Paints a fill behind the child, reaching a little past its box on every side.</summary>
public sealed class Shaded(Block child, SKColor fill) : Block
{
    private readonly Block inner = child;

    public override float Natural => inner.Natural;

    public override IReadOnlyList<Slice> Slices(float width)
    {
        // The child's slices are merged into one, so the shading is drawn once behind the whole
        // child and cannot split across a page break.
        var content = Slice.Whole(inner.Slices(width));

        return
        [
            new Slice(content.Height, (canvas, x, y) =>
            {
                // Antialiasing is off, so the fill edges land on whole pixels rather than fading
                // into the page.
                using var paint = new SKPaint { Color = fill, IsAntialias = false };
                // The fill reaches 0.7mm past each side and 0.55mm past top and bottom, so it is
                // 1.4mm wider and 1.1mm taller than the content it sits behind.
                canvas.DrawRect(x - 0.7f * Tokens.Mm, y - 0.55f * Tokens.Mm,
                    width + 1.4f * Tokens.Mm, content.Height + 1.1f * Tokens.Mm, paint);
                content.Draw(canvas, x, y);
            }),
        ];
    }
}

/// <summary>Keeps the child inside its own width, with 2pt of slack above and below.</summary>
public sealed class Clipped(Block child) : Block
{
    private readonly Block inner = child;

    public override IReadOnlyList<Slice> Slices(float width)
    {
        var content = Slice.Whole(inner.Slices(width));

        return
        [
            new Slice(content.Height, (canvas, x, y) =>
            {
                // Save and Restore bracket the clip so it does not carry over to blocks drawn
                // after this one.
                canvas.Save();
                // The 2pt slack keeps glyph parts that sit above or below the line box from being
                // cut, while anything wider than the given width is clipped.
                canvas.ClipRect(new SKRect(x, y - 2, x + width, y + content.Height + 2), SKClipOperation.Intersect);
                content.Draw(canvas, x, y);
                canvas.Restore();
            }),
        ];
    }
}
