namespace Trail.Print.Layout;

/// <summary>Cells on one line; a table may break between its rows.</summary>
public sealed class Table(Row head, IReadOnlyList<Block> rows) : Block
{
    public override float Natural => Math.Max(head.Natural, rows.Count == 0 ? 0f : rows.Max(r => r.Natural));

    public override IReadOnlyList<Slice> Slices(float width)
    {
        var header = Slice.Whole(head.Slices(width));
        var slices = new List<Slice> { header };
        foreach (var row in rows)
            foreach (var slice in row.Slices(width))
            {
                // Every body slice carries the header, so whichever slice opens a new page redraws
                // it there.
                slice.RepeatHeader = header;
                slices.Add(slice);
            }

        // The header is joined to the first row, so that a page break never parts the two.
        if (slices.Count > 1)
        {
            // The merged slice has no RepeatHeader of its own, so a break before it does not draw
            // the header twice.
            var merged = Slice.Whole([slices[0], slices[1]]);
            slices.RemoveRange(0, 2);
            slices.Insert(0, merged);
        }
        return slices;
    }
}
