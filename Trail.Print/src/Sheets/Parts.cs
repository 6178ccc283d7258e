using SkiaSharp;
using Trail.Engine.Text;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>The small vocabulary every sheet shares — a headed rule, bullets, highlights, prose, a footer. Composes the generic Layout primitives; it knows no sheet data shapes.</summary>
internal static class Parts
{
    public const float Mm = Tokens.Mm;

    // Catalog prose can carry the app's [[Target|Label]] and [[Target]] wikilink syntax;
    // print has no card links and shows the label (Wikilinks.DisplayWikilinks).
    public static string Page(string? text) => Wikilinks.DisplayWikilinks(text ?? "");

    public static Span S(string text, TextStyle style) => new(Page(text), style);

    /// <summary>One line of text at once — no break inside it.</summary>
    public static Text Line(string text, TextStyle style, float below = 0, float above = 0)
        => new([S(text, style)], Align.Left)
        {
            MarginBottom = below,
            MarginTop = above,
        };

    /// <summary>Title, subtitle and meta over a 1pt rule.</summary>
    public static Block Header(string title, Block? subtitle, IReadOnlyList<string> meta)
    {
        Stack content = new([
            new Text([S(title, new TextStyle(20f, Weight.SemiBold, false, null, -0.2f, false, 1.45f))], Align.Left) { MarginBottom = 2f * Mm },
            subtitle,
            MetaLine(meta, 2f * Mm),
        ]);
        return new Box(content)
        {
            PadBottom = 3 * Mm,
            Bottom = new Stroke(1, Inks.Text),
            MarginBottom = 4 * Mm,
        };
    }

    /// <summary>A muted line of middle-dot joined parts, or null when there are none.</summary>
    public static Block? MetaLine(IEnumerable<string> parts, float below = 2 * Mm)
    {
        // Blank and whitespace-only parts are dropped before joining, so no separator appears
        // beside an empty part.
        var kept = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (kept.Count == 0)
        {
            return null;
        }

        List<Span> spans = [];
        foreach (var part in kept)
        {
            if (spans.Count > 0)
            {
                // The separator is an en space, a middle dot and an en space, a piece of its own,
                // so a long meta line can wrap between parts.
                spans.Add(new Span("\u2002·\u2002", Meta with { Ink = Inks.Faint }));
            }

            spans.Add(S(part, Meta));
        }

        return new Text(spans, Align.Left) { MarginBottom = below };
    }

    /// <summary>A section's head: small spaced caps over a hairline rule.</summary>
    public static Block Heading(string label) => new Box(new Text(
        [S(label, new TextStyle(8.5f, Weight.SemiBold, false, Inks.Quiet, 1f, true, 1.45f))],
        Align.Left))
    {
        PadBottom = Mm,
        Bottom = new Stroke(0.5f, Inks.Rule),
        MarginTop = 7f * Mm,
        MarginBottom = 2.5f * Mm,
    };

    /// <summary>Heading + blocks. The first block stays with the heading.</summary>
    public static Block? Section(string label, params IEnumerable<Block> blocks)
    {
        // OfType drops null blocks, so a section with only empty entries yields null rather than a
        // lone heading.
        List<Block> kept = blocks.OfType<Block>().ToList();
        if (kept.Count == 0)
        {
            return null;
        }

        // The heading and the first block are kept together, so a heading is never left alone at
        // the foot of a page.
        List<Block> stack = [new Stack([Heading(label), kept[0]]) { Keep = true }];
        stack.AddRange(kept.Skip(1));
        return new Stack(stack);
    }

    /// <summary>★ rows, one per line, each over a hairline.</summary>
    public static Block Highlights(IEnumerable<string> lines) => new Stack(lines.Select(line => new Box(
        new Row([
            new Column.Fixed(6 * Mm).Of(new Text([new Span("★", Plain with { Ink = Inks.Gold })], Align.Left)),
            new Column.Star(1).Of(new Text([S(line, Plain)], Align.Left)),
        ]))
    {
        PadTop = 1.2f * Mm,
        PadBottom = 1.2f * Mm,
        Bottom = new Stroke(0.3f, Inks.Hairline),
    }));

    /// <summary>Notes as two stacks: the first block on its own, then the rest.</summary>
    public static IReadOnlyList<Block> ProseSections(IReadOnlyList<ProseBlock> blocks)
    {
        if (blocks.Count == 0)
        {
            return [];
        }

        Stack first = new(Prose([blocks[0]]));
        // With a single block there is only one stack; with more, the rest go in a second stack
        // 2.5mm below the first.
        return blocks.Count == 1
            ? [first]
            : [first, new Stack(Prose(blocks.Skip(1).ToList()))
                {
                    MarginTop = 2.5f * Mm,
                }];
    }

    /// <summary>Paragraphs read straight, Markdown lists keep real hanging bullets/numbers. The last block carries no bottom margin.</summary>
    public static IEnumerable<Block> Prose(IReadOnlyList<ProseBlock> blocks)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            // Only the last block drops its 2.5mm bottom margin, so the prose adds no trailing gap
            // to whatever follows it.
            var last = i == blocks.Count - 1;
            // Block kinds not handled here become an empty Space, which keeps the count and order
            // of the blocks.
            Block block = blocks[i] switch
            {
                ProseParagraph paragraph => new Text([S(paragraph.Text, Plain)], Align.Left)
                {
                    MarginBottom = last ? 0 : 2.5f * Mm,
                },
                ProseList list => List(list.Items, last ? 0 : 2.5f * Mm, 0),
                _ => new Space(0),
            };
            yield return block;
        }
    }

    // • ◦ ▪, one per nesting depth
    private static readonly string[] Marks = ["•", "◦", "▪"];

    private static Block List(IReadOnlyList<ProseListItem> items, float below, int depth)
    {
        // Numbering restarts at 1 for every list, including nested ones, because it comes from the
        // item's index.
        var ordered = Trail.Engine.Text.Prose.ListIsOrdered(items);
        return new Stack(items.Select((item, n) => (Block)new Row([
            new Column.Fixed(6 * Mm).Of(new Text(
                [new Span(ordered ? $"{n + 1}." : Marks[Math.Min(depth, Marks.Length - 1)], Plain)],
                Align.Left)),
            new Column.Star(1).Of(new Stack([
                new Text([S(item.Text, Plain)], Align.Left),
                item.Items.Count == 0 ? null : new Box(List(item.Items, 0, depth + 1))
                {
                    PadTop = 0.8f * Mm,
                },
            ])),
        ])
        {
            // Items are spaced 0.8mm apart, and the last item gets no gap, so the caller's below
            // value alone sets the space after the list.
            MarginBottom = n == items.Count - 1 ? 0 : 0.8f * Mm,
        }))
        {
            MarginBottom = below,
        };
    }

    /// <summary>Flat • bullets in a style.</summary>
    public static Block Bullets(
        IEnumerable<string> items,
        TextStyle style,
        float above = Mm,
        float below = 3 * Mm) => new Stack(items.Select(item => (Block)new Row([
        new Column.Fixed(5 * Mm).Of(new Text([new Span("•", style)], Align.Left)),
        new Column.Star(1).Of(new Text([S(item, style)], Align.Left)),
    ])
    {
        MarginBottom = 0.8f * Mm,
    }))
    {
        MarginTop = above,
        MarginBottom = below,
    };

    /// <summary>Caveat line over a credit line, under a hairline.</summary>
    public static Block Footer(string caveat, string credit)
    {
        TextStyle small = new(8.5f, Weight.Regular, false, Inks.Quiet, 0f, false, 1.45f);
        return new Box(new Stack([
            new Text([S(caveat, small)], Align.Left) { MarginBottom = Mm },
            Credit(credit, small),
        ]))
        {
            PadTop = 2 * Mm,
            Top = new Stroke(0.5f, Inks.Rule),
            MarginTop = 6 * Mm,
        };
    }

    /// <summary>
    /// A blank credit yields null, and the Stack in Footer then shows only the caveat.
    /// </summary>
    public static Block? Credit(string credit, TextStyle small)
        => string.IsNullOrWhiteSpace(credit)
            ? null
            : new Text([
                    S(credit, small),
                    new Span(" - ", small),
                    new Span("maker.example", small with { Ink = Inks.Soft }, null, "https://maker.example"),
                ],
                Align.Left);

    public static Block RightAligned(Block block, float width, float above = 0, float below = 0)
        => new Row([
            new Column.Star(1).Of(new Space(0)),
            new Column.Fixed(width).Of(block),
        ])
        {
            MarginTop = above,
            MarginBottom = below,
        };

    public static Row Amount(IReadOnlyList<Span> label, string amount, TextStyle style) => new(
    [
        new Column.Star(1).Of(new Text(label, Align.Left)),
        new Column.Auto().Of(new Text([new Span(Page(amount), style)], Align.Right)),
    ])
    {
        // There is a 4mm gap between the label and the amount.
        Gap = 4 * Mm,
    };

    public static readonly TextStyle Plain = new(11f, Weight.Regular, false, null, 0f, false, 1.45f);
    public static readonly TextStyle Bold = new(11f, Weight.SemiBold, false, null, 0f, false, 1.45f);
    public static readonly TextStyle Meta = new(9f, Weight.Regular, false, Inks.Soft, 0f, false, 1.45f);
}
