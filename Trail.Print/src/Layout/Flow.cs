/*
 * Packs items greedily into rows and turns each row into one slice as tall as its tallest item.
 * The items in a row are drawn left to right at the widths chosen while packing.
 */
using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>
/// Lines of equal height that wrap. Each item takes its natural width — or a minimum chosen by
/// the caller — and the row breaks wherever one would not fit.
/// </summary>
public sealed class Flow(IReadOnlyList<Block> items, float gap, float minItemWidth = 0) : Block
{
    public override IReadOnlyList<Slice> Slices(float width)
    {
        var rows = new List<List<(Block Block, float Width)>>();
        var current = new List<(Block, float)>();
        var used = 0f;
        foreach (var block in items)
        {
            var itemWidth = Math.Min(width, Math.Max(minItemWidth, block.Natural));
            // An empty row always takes the next item, even one as wide as the measure. With width
            // 100, gap 10 and items of 40, used goes to 40 and then 90; a third item would reach
            // 140, so it starts a new row.
            if (current.Count > 0 && used + gap + itemWidth > width)
            {
                rows.Add(current);
                current = [];
                used = 0;
            }
            used += (current.Count > 0 ? gap : 0) + itemWidth;
            current.Add((block, itemWidth));
        }
        if (current.Count > 0) rows.Add(current);

        var result = new List<Slice>();
        foreach (var row in rows)
        {
            var laid = row.Select(item => (Slice: Slice.Whole(item.Block.Slices(item.Width)), item.Width)).ToList();
            var slice = new Slice(laid.Max(l => l.Slice.Height), (canvas, left, top) =>
            {
                var x = left;
                foreach (var (slice, itemWidth) in laid)
                {
                    slice.Draw(canvas, x, top);
                    x += itemWidth + gap;
                }
            });
            if (result.Count > 0) slice.Before = gap;
            result.Add(slice);
        }
        return result;
    }
}
