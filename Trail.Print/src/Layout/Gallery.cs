/*
 * Lays pictures out in rows of perRow equal cells. Each cell holds a picture no taller than one
 * and a half times the cell width, with its caption, if any, below it. Each row becomes one slice
 * as tall as its tallest cell.
 */
using SkiaSharp;

namespace Trail.Print.Layout;

/// <summary>Pictures laid out in even columns with a caption under each.</summary>
public sealed class Gallery(
    IReadOnlyList<(string File, string Caption)> pictures,
    TextStyle caption, int perRow = 3, float gap = 12 * Mm / 4) : Block
{
    public override IReadOnlyList<Slice> Slices(float width)
    {
        // With width 300, gap 12 and three per row, each cell is (300 - 24) / 3 = 92 wide.
        var cell = (width - gap * (perRow - 1)) / perRow;
        Slice Render((string File, string Caption) p)
        {
            var column = new Stack(
                new Picture(p.File, 1.5f * Mm, cell * 1.5f),
                String.IsNullOrWhiteSpace(p.Caption)
                    ? null
                    : new Text([new Span(p.Caption, caption)], Align.Left) { MarginTop = Mm });
            return Slice.Whole(column.Slices(cell));
        }
        var slices = new List<Slice>();
        for (var i = 0; i < pictures.Count; i += perRow)
        {
            var row = pictures.Skip(i).Take(perRow).Select(Render).ToList();
            var slice = new Slice(row.Max(s => s.Height), (canvas, left, top) =>
            {
                for (var j = 0; j < row.Count; j++) row[j].Draw(canvas, left + j * (cell + gap), top);
            });
            if (slices.Count > 0) slice.Before = gap;
            slices.Add(slice);
        }
        return slices;
    }
}
