using SkiaSharp;
using Trail.Engine;

namespace Trail.Print.Layout;

/// <summary>
/// Something drawn in the layout. A block measures in
/// <see cref="Slice"/>s, each a part of it and what that part is
/// tall at a given width; the paging places the slices in the
/// order they came.
/// </summary>
public abstract class Block
{
    /// <summary>
    /// Where this block's content sits and how tall, at a given
    /// width, as slices in reading order. A part's height is what
    /// it takes at this width; the gap above it is carried in its
    /// <see cref="Slice.Before"/>. Empty for nothing to show - a
    /// holder skips an empty block's space entirely.
    /// </summary>
    public abstract IReadOnlyList<Slice> Slices(float width);

    public float MarginTop { get; init; }
    public float MarginBottom { get; init; }

    /// <summary>
    /// How wide this block would run with no width to wrap to.
    /// Zero unless a block says otherwise.
    /// </summary>
    public virtual float Natural => 0f;

    /// <summary>
    /// The room this block wants above itself; its top margin
    /// unless a block says otherwise.
    /// </summary>
    public virtual float OuterTop => MarginTop;

    /// <summary>
    /// <see cref="OuterTop"/>'s bottom.
    /// </summary>
    public virtual float OuterBottom => MarginBottom;

    /// <summary>
    /// A single part is left as it is; several are joined only when their height together, counting
    /// the gaps after the first, fits PageRoom.
    /// </summary>
    protected static IReadOnlyList<Slice> KeepWhole(IReadOnlyList<Slice> parts) =>
        parts.Count > 1 && parts.Select((s, i) => (i == 0 ? 0 : s.Before) + s.Height).Sum()
            <= PageRoom
            ? [Slice.Whole(parts)]
            : parts;

    /// <summary>
    /// The height a page has for content; a part taller than this
    /// is not kept whole.
    /// </summary>
    public static float PageRoom { get; set; } = 762.5197f;
}

/// <summary>
/// Text that flows and wraps, made of styled spans.
/// </summary>
public sealed class Text(
    IReadOnlyList<Span> spans, Align align = Align.Left) : Block
{
    public Text(string text, TextStyle style, Align align = Align.Left)
        : this([new Span(text, style)], align) { }

    /// <summary>
    /// Keeps all the lines in one slice when together they fit a
    /// page; otherwise each line stays its own slice.
    /// </summary>
    public bool KeepLines { get; init; }

    /// <summary>
    /// Whether a word too wide for its line is broken across the
    /// line's edge.
    /// </summary>
    public bool BreakWords { get; init; } = true;

    public override float Natural => TextLines.Natural(spans);

    public override IReadOnlyList<Slice> Slices(float width)
    {
        // The lines are measured once, and every line's slice draws from that same measurement,
        // only its own line.
        var lines = new TextLines(spans, width, align, BreakWords);
        IReadOnlyList<Slice> parts =
            [.. lines.LineHeights.Select((h, i) => new Slice(h,
                (canvas, x, y) => { lines.Draw(canvas, x, y, i, i + 1); }))];
        return KeepLines ? KeepWhole(parts) : parts;
    }
}

/// <summary>
/// Blocks one above another. Empty children are skipped outright,
/// and two neighbours' gap is the larger of their facing margins
/// rather than both of them.
/// </summary>
public sealed class Stack(IEnumerable<Block> children) : Block
{
    private readonly List<Block> _children = [.. children.OfType<Block>()];

    public Stack(params Block[] children) : this((IEnumerable<Block>)children) { }

    /// <summary>
    /// Keeps all the stack's parts in one slice when together they
    /// fit a page, and leaves them apart only when they do not.
    /// </summary>
    public bool Keep { get; init; }

    /// <summary>
    /// Whether the stack has no children at all.
    /// </summary>
    public bool IsEmpty => _children.Count == 0;

    /// <summary>
    /// A stack wants the larger of its own margin and its first child's outer margin, so a holder
    /// can collapse both into one gap.
    /// </summary>
    public override float OuterTop =>
        Math.Max(MarginTop, _children.Count > 0 ? _children[0].OuterTop : 0f);

    public override float OuterBottom =>
        Math.Max(MarginBottom, _children.Count > 0 ? _children[^1].OuterBottom : 0f);

    public override float Natural =>
        _children.Count == 0 ? 0 : _children.Max(c => c.Natural);

    public override IReadOnlyList<Slice> Slices(float width)
    {
        var parts = new List<Slice>();
        Block? previous = null;
        foreach (var child in _children)
        {
            var sub = child.Slices(width);
            // a child with nothing to lay out is skipped outright,
            // margins and all, so it leaves no gap behind
            if (sub.Count == 0) continue;
            // The first slice shown has no gap, so a stack's own top margin does not land inside
            // it; between neighbours only the larger facing margin counts, so 12 below and 8 above
            // give a 12 gap.
            sub[0].Before = previous is null
                ? 0
                : Math.Max(previous.OuterBottom, child.OuterTop);
            parts.AddRange(sub);
            // Only a child that produced slices becomes the previous one, so an empty child's
            // margins never count in the gap.
            previous = child;
        }
        return Keep ? KeepWhole(parts) : parts;
    }
}

/// <summary>
/// A block's box: padding, each side's own rule, a corner
/// rounding, and an optional floor on the height it reports.
/// </summary>
public sealed class Box(Block child) : Block
{
    public float PadTop { get; init; }
    public float PadRight { get; init; }
    public float PadBottom { get; init; }
    public float PadLeft { get; init; }

    /// <summary>
    /// The sides a rule is drawn at, each its own width and ink -
    /// null for a side that draws no rule at all. With all four set
    /// and a radius, the outline is drawn as one rounded rectangle
    /// in the top side's stroke.
    /// </summary>
    public Stroke? Top { get; init; }
    public Stroke? Right { get; init; }
    public Stroke? Bottom { get; init; }
    public Stroke? Left { get; init; }

    /// <summary>
    /// The corner radius of the outline when all four sides are
    /// set. Zero for a square corner.
    /// </summary>
    public float Radius { get; init; }

    /// <summary>
    /// The height this box is never less than, whatever its content
    /// came to.
    /// </summary>
    public float? MinHeight { get; init; }

    /// <summary>
    /// Lays the box out as one piece per part of its content, so it
    /// can split across pages: the first piece carries the top
    /// padding and rule's room, the last the bottom's, and each
    /// draws the left rule down its own height.
    /// </summary>
    public bool Breakable { get; init; }

    private float Inset(Stroke? s) => s?.Width ?? 0;

    /// <summary>
    /// All four sides set - an outline, so a radius rounds the
    /// outline itself.
    /// </summary>
    private bool AllSides => Top is not null && Right is not null
        && Bottom is not null && Left is not null;

    public override float Natural =>
        child.Natural + PadLeft + PadRight + Inset(Left) + Inset(Right);

    public override IReadOnlyList<Slice> Slices(float width)
    {
        var inset = width - PadLeft - PadRight - Inset(Left) - Inset(Right);
        var parts = child.Slices(inset);
        var dx = PadLeft + Inset(Left);
        if (Breakable)
        {
            // one piece per part of the content: the first gets the
            // room above, the last the room below, and each draws
            // the left rule along its own full height
            var pieces = new List<Slice>();
            pieces.AddRange(parts.Select((part, i) =>
            {
                var rise = i == 0 ? PadTop + Inset(Top) : 0f;
                var fall = i == parts.Count - 1 ? PadBottom + Inset(Bottom) : 0f;
                return new Slice(rise + part.Height + fall, (canvas, x, y) =>
                {
                    part.Draw(canvas, x + dx, y + rise);
                    if (Left is { } l)
                        Line(canvas, l, x + l.Width / 2, y,
                            x + l.Width / 2, y + rise + part.Height + fall);
                })
                { Before = part.Before };
            }));
            return new List<Slice>(pieces);
        }
        // With no content the box still takes its padding and rules' room, or its floor, and draws
        // only its rules.
        var content = parts.Count == 0 ? null : Slice.Whole(parts);
        var height = PadTop + PadBottom + Inset(Top) + Inset(Bottom)
            + (content?.Height ?? 0f);
        if (MinHeight is { } floor && height < floor) height = floor;
        // A box taller than a page with more than one part hands back its content's own slices, so
        // its rules, padding and floor are dropped; a single part or none is returned whole even
        // when it overflows.
        return height <= PageRoom || parts.Count <= 1 ? [new Slice(height, (canvas, x, y) =>
        {
            // The rounded outline uses the top stroke for all four sides, inset by half its width,
            // so the other sides' widths and inks go unused here.
            if (AllSides && Radius > 0)
            {
                using var p = Paint(Top!);
                canvas.DrawRoundRect(
                    new SKRect(x + Top!.Width / 2, y + Top.Width / 2,
                        x + width - Top.Width / 2, y + height - Top.Width / 2),
                    Radius, Radius, p);
            }
            else
            {
                // Each rule is inset by half its width so its full thickness stays inside the
                // box's width and height.
                if (Top is { } t) Line(canvas, t, x, y + t.Width / 2, x + width, y + t.Width / 2);
                if (Bottom is { } b) Line(canvas, b, x, y + height - b.Width / 2, x + width, y + height - b.Width / 2);
                if (Left is { } l) Line(canvas, l, x + l.Width / 2, y, x + l.Width / 2, y + height);
                if (Right is { } r) Line(canvas, r, x + width - r.Width / 2, y, x + width - r.Width / 2, y + height);
            }
            content?.Draw(canvas, x + dx, y + PadTop + Inset(Top));
        })] : parts;
    }

    private static SKPaint Paint(Stroke stroke)
    {
        var paint = new SKPaint
        {
            Color = stroke.Ink, IsStroke = true, StrokeWidth = stroke.Width, IsAntialias = true,
        };
        // a dashed or dotted stroke carries its own dash pattern
        if (stroke.Dash is { } dash) paint.PathEffect = SKPathEffect.CreateDash(dash, 0);
        return paint;
    }

    internal static void Line(SKCanvas canvas, Stroke stroke, float x0, float y0, float x1, float y1)
    {
        using var paint = Paint(stroke);
        canvas.DrawLine(x0, y0, x1, y1, paint);
    }
}

/// <summary>
/// One column of a <see cref="Row"/> - how wide it asks to be: a
/// fixed width, a percentage of the whole row, a star's share of
/// what the other widths left over, or its block's natural width.
/// </summary>
public abstract record Column
{
    public sealed record Fixed(float Width) : Column;
    public sealed record Percent(float Share) : Column;
    public sealed record Star(float Weight = 1f) : Column;
    public sealed record Auto : Column;

    /// <summary>This column holding <paramref name="block"/>, as a <see cref="Row"/> cell.</summary>
    public (Column Width, Block Block) Of(Block block) => (this, block);
}

/// <summary>
/// Blocks side by side in columns, in the order given. The row is
/// as tall as its tallest cell.
/// </summary>
public sealed class Row(IReadOnlyList<(Column Width, Block Block)> cells) : Block
{
    public float Gap { get; init; }

    /// <summary>
    /// A rule drawn under the row's content, the full width. Null
    /// for none at all.
    /// </summary>
    public Stroke? RuleBelow { get; init; }

    /// <summary>
    /// A rule drawn over the row's content, the full width. Null
    /// for none at all.
    /// </summary>
    public Stroke? RuleAbove { get; init; }

    /// <summary>
    /// The room between the row's rules and its cells' content,
    /// above and below.
    /// </summary>
    public float PadTop { get; init; }
    public float PadBottom { get; init; }

    /// <summary>
    /// The height this row is never less than, whatever its cells
    /// came to.
    /// </summary>
    public float? MinHeight { get; init; }

    /// <summary>
    /// The padding every cell but the last is given to its right.
    /// Subtracted from the width the cell wraps to, and counted in
    /// the row's natural width and an auto column's width.
    /// </summary>
    public float CellPadRight { get; init; }

    /// <summary>
    /// A fixed column counts its set width; every other column counts its block's natural width, so
    /// percent and star columns add what their content would run to.
    /// </summary>
    public override float Natural =>
        cells.Sum(c => c.Width is Column.Fixed f ? f.Width : c.Block.Natural)
        + Gap * (cells.Count - 1)
        + CellPadRight * (cells.Count - 1);

    /// <summary>
    /// Each column's width, in cell order.
    /// </summary>
    // An auto column takes its block's natural width, clipped to the
    // room between the gaps; star columns share what the others left.
    public float[] Widths(float width)
    {
        var widths = new float[cells.Count];
        var left = width - Gap * (cells.Count - 1);
        var star = 0f;
        for (var i = 0; i < cells.Count; i++)
        {
            switch (cells[i].Width)
            {
                case Column.Fixed f: widths[i] = f.Width; break;
                // The share is taken of the whole width given, not of what the gaps leave.
                case Column.Percent p: widths[i] = width * p.Share / 100; break;
                // The extra 0.5 gives the measured text a little room so it does not wrap at its
                // own natural width; the sum is capped at the room between the gaps.
                case Column.Auto: widths[i] = Math.Min(
                    cells[i].Block.Natural + (i < cells.Count - 1 ? CellPadRight : 0) + 0.5f,
                    left); break;
                case Column.Star s: star += s.Weight; break;
            }
        }
        // Stars share what is left after fixed, percent and auto widths; with a width of 300, a
        // gap of 10 between three columns, a fixed 80 and two stars of weight 1 and 3, the
        // left-over is 280 - 80 = 200, giving 50 and 150. When the others overrun, the stars get
        // zero rather than a negative width.
        var used = Math.Max(0f, left - widths.Sum());
        for (var i = 0; i < cells.Count; i++)
            if (cells[i].Width is Column.Star s)
                widths[i] = star == 0 ? 0 : used * s.Weight / star;
        return widths;
    }

    public override IReadOnlyList<Slice> Slices(float width)
    {
        var widths = Widths(width);
        var laid = cells.Select((c, i) =>
        {
            var w = i < cells.Count - 1 ? CellPadRight : 0f;
            // The cell wraps to at least 1, so a column squeezed to zero or below still lays out.
            var slices = c.Block.Slices(Math.Max(1, widths[i] - w));
            // A cell's parts are joined into one, so the row always stays a single slice and is
            // never split across pages.
            return slices.Count == 0 ? null : Slice.Whole(slices);
        }).ToList();
        var above = RuleAbove?.Width ?? 0f;
        var below = RuleBelow?.Width ?? 0f;
        // The row is as tall as its tallest cell plus the rules and padding; cells with nothing to
        // show count as zero.
        var height = above + PadTop
            + laid.Max(s => s?.Height ?? 0f) + PadBottom + below;
        if (MinHeight is { } floor && height < floor) height = floor;
        return [new Slice(height, (canvas, x, y) =>
                {
                    if (RuleAbove is { } top)
                        Box.Line(canvas, top, x, y + top.Width / 2, x + width, y + top.Width / 2);
                    var cx = x;
                    for (var i = 0; i < laid.Count; i++)
                    {
                        laid[i]?.Draw(canvas, cx, y + above + PadTop);
                        // Each next cell starts after the previous column's full width and the
                        // gap; the cell padding sits inside that width.
                        cx += widths[i] + Gap;
                    }
                    if (RuleBelow is { } rule)
                        Box.Line(canvas, rule, x, y + height - rule.Width / 2,
                            x + width, y + height - rule.Width / 2);
                })];
    }
}
