using SkiaSharp;

namespace Trail.Print.Layout;

// Where one block's content sits on one page, and how tall it is
// there. A Slice carries its own drawing: the part of the block
// assigned to it, at a height measured from the width it was laid
// out at, so printing it is drawing it.
public sealed class Slice
{
    private readonly Action<SKCanvas, float, float> draw;

    /// <summary>
    /// The height is taken as given; the drawing is expected to stay within it at the width it was
    /// measured at.
    /// </summary>
    public Slice(float height, Action<SKCanvas, float, float> draw)
    {
        this.draw = draw;
        Height = height;
    }

    /// <summary>
    /// This part's height - what it takes on the page it was laid
    /// out at. The paging uses nothing else.
    /// </summary>
    public float Height { get; }

    /// <summary>
    /// The gap above this part, set only on a block's first part.
    /// Kept on the part rather than counted inside its height, so
    /// that a page's top edge can drop it.
    /// </summary>
    public float Before { get; set; }

    /// <summary>
    /// Starts the next page even when this one has room.
    /// </summary>
    public bool PageBefore { get; set; }

    /// <summary>
    /// A header slice to repeat above this part when it starts a
    /// page, or null for none.
    /// </summary>
    public Slice? RepeatHeader { get; set; }

    /// <summary>
    /// Draws the part with its top-left at the given point.
    /// </summary>
    public void Draw(SKCanvas canvas, float x, float y) => draw(canvas, x, y);

    /// <summary>
    /// A block's slices joined into one, drawn one below another
    /// with the gaps between them; the first part's gap is dropped.
    /// </summary>
    public static Slice Whole(IReadOnlyList<Slice> parts) => new(
        parts.Select((s, i) => (i == 0 ? 0 : s.Before) + s.Height).Sum(),
        (canvas, x, y) =>
        {
            // Each part after the first is drawn lower by its gap, so the sum above matches what
            // is drawn.
            var at = y;
            for (var i = 0; i < parts.Count; i++)
            {
                if (i > 0) at += parts[i].Before;
                parts[i].Draw(canvas, x, at);
                at += parts[i].Height;
            }
        });
}
