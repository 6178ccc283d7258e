/*
 * Turns a TripDocument into nested layout blocks (stacks, boxes, rows, text spans and pills) and
 * hands the root block to Paper to become PDF bytes. Body sets the fixed section order, and each
 * section is built by its own helper: Day and Entry for the itinerary, Journey with Fares and
 * Rooms for transport and stays, Extension, CostsTable and PerPerson for money. Figures and
 * captions are printed as given and never computed. Optional items are omitted by passing null
 * children or empty section lists.
 */
using SkiaSharp;
using Trail.Engine.Travel.Sheets;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// A <see cref="TripDocument"/> laid out as a <see cref="Paper"/> sheet: header, hero picture,
/// highlights, overview, the days, transport, stays, costs, the spend per person, extensions,
/// a gallery and the footer.
/// </summary>
public static class TripDocumentPdf
{
    /// <summary>The document as PDF bytes.</summary>
    public static byte[] Pdf(TripDocument sheet, PdfInfo info)
        => Paper.Pdf(Body(sheet), info);

    /// <summary>The sheet as a block - for embedding in a larger one.</summary>
    public static Block Body(TripDocument sheet)
    {
        // Transport is built into a list first because its count and first element are needed
        // below.
        var transport = sheet.Transport.Select(j => Journey(j, sheet.Labels.FareChosen)).ToList();
        // A transport hint, when given, is not a block of its own. It is stacked with the first
        // journey in a stack flagged Keep, so it stays attached to what it introduces.
        var transportHint = sheet.TransportHint is { } th
            ? Parts.Line(th, Hint, PaperSizes.MmToPt(2f)) : null;
        // Built the same way as transport, so the extensions hint can be paired with the first
        // extension.
        var extensions = sheet.Extensions.Select(Extension).ToList();
        var extensionsHint = sheet.ExtensionsHint is { } eh
            ? Parts.Line(eh, Hint, PaperSizes.MmToPt(2f)) : null;
        // Section order here is the page order. Sections with nothing to show get an empty list,
        // and the hero, per-person block and gallery become null instead.
        return new Stack(
            Parts.Header(sheet.Title, sheet.Subtitle is { } lead
                ? Parts.Line(lead, new TextStyle(12, Weight.Regular, Ink: Inks.Soft,
                      Tracking: 0.2f, LineHeight: 1.45f), PaperSizes.MmToPt(2f)) : null,
                sheet.Meta),
            sheet.Hero is { Src.Length: > 0 } hero
                ? new Stack(new Picture(hero.Src, PaperSizes.MmToPt(2f)))
                    { MarginBottom = PaperSizes.MmToPt(5f) }
                : null,
            Parts.Section(sheet.Labels.Highlights, sheet.Highlights.Count == 0
                ? []
                : [Parts.Highlights(sheet.Highlights)]),
            Parts.Section(sheet.Labels.Overview, Parts.ProseSections(sheet.Overview)),
            Parts.Section(sheet.Labels.Itinerary, sheet.Days.Select(Day)),
            Parts.Section(sheet.Labels.Transport, transport.Count == 0
                ? []
                : [new Stack(transportHint, transport[0]) { Keep = true }, .. transport.Skip(1)]),
            Parts.Section(sheet.Labels.Stays,
                sheet.Stays.Select(j => Journey(j, sheet.Labels.FareChosen))),
            Parts.Section(sheet.Labels.Costs,
                CostsTable(sheet) is { } costs ? [costs] : []),
            PerPerson(sheet.CostPerPerson),
            Parts.Section(sheet.Labels.Extensions, extensions.Count == 0
                ? []
                : [new Stack(extensionsHint, extensions[0]) { Keep = true }, .. extensions.Skip(1)]),
            sheet.Gallery.Any(p => p.Src?.Length > 0)
                ? Parts.Section(sheet.Labels.Gallery,
                    [new Gallery(sheet.Gallery.Where(p => p.Src?.Length > 0)
                          .Select(p => (p.Src!, p.Caption)).ToList(),
                        new TextStyle(8.5f, Ink: Inks.Soft, LineHeight: 1.45f), perRow: 3,
                        gap: PaperSizes.MmToPt(3f))])
                : null,
            Parts.Footer(sheet.Caveat, sheet.Footer));
    }

    /// <summary>
    /// Itinerary day: an optional heading line, date, arrival and departure lines, a note, then the
    /// entries. All of it is indented against a left stroke.
    /// </summary>
    private static Block Day(TripDocumentDay day)
    {
        // Heading text: with both parts, Label "Day 2" and Title "Rome" give "Day 2: Rome". With
        // only one part, that part is used alone. With neither, the result is null and no heading
        // line is drawn.
        var rule = day.Label is not null || day.Title is not null
            ? (day.Label, day.Title) switch
            {
                ({ } l, { } t) => $"{l}: {t}",
                var (l, _) => l ?? day.Title,
            }
            : null;
        // Arrivals are listed before departures, and each becomes its own muted line. Null items
        // mark the parts the day lacks.
        List<Block> children =
        [
            rule is null ? null : Parts.Line(rule, new TextStyle(11, Weight.SemiBold)),
            day.Date is null ? null : Parts.Line(day.Date, Parts.Meta, PaperSizes.MmToPt(1.5f)),
            .. day.Arrivals.Concat(day.Departures).Select(
                l => Parts.Line(l.Text, Muted, PaperSizes.MmToPt(1.5f))),
            day.Note is null ? null : Parts.Line(day.Note, new TextStyle(10,
                Ink: Inks.Body, LineHeight: 1.45f), PaperSizes.MmToPt(2f)),
            .. day.Entries.Select(Entry),
        ];
        // When the day has no heading, the left stroke gets the dotted style. Otherwise it gets a
        // null style.
        return new Box(new Stack(children.ToArray()))
        {
            PadLeft = PaperSizes.MmToPt(4f),
            Left = new Stroke(1, Inks.Rule, rule is null ? Stroke.Dotted : null),
            MarginBottom = PaperSizes.MmToPt(3.5f),
        };
    }

    /// <summary>
    /// One itinerary entry as a two-column row: the time in a fixed 24 mm column, and its text
    /// stacked in the remaining width.
    /// </summary>
    private static Block Entry(TripDocumentEntry entry)
    {
        // The headline is built from spans. It starts with the place in bold, and the italic
        // excursion follows it, separated by a space only when a place came first.
        List<Span> head = [];
        if (entry.Place is { } place) head.Add(Parts.S(place, Parts.Bold));
        if (entry.Excursion is { } excursion)
        {
            if (head.Count > 0) head.Add(new Span(" ", Parts.Plain));
            head.Add(Parts.S(excursion, Parts.Plain with { Italic = true }));
        }
        // Optional is said in words, in a pill.
        if (entry.Optional is { } word)
        {
            // The optional word is shown in a pill, using the OptionalWords style and the
            // OptionalBox frame.
            head.Add(new Span(" ", Parts.Plain));
            head.Add(new Span(Parts.Page(word), OptionalWords, OptionalBox));
        }
        if (entry.Persons is { } who)
        {
            // Persons follow a " ·  " separator in the small style.
            head.Add(new Span(" ·  ", Small));
            head.Add(Parts.S(who, Small));
        }

        // Null entries stand for absent parts. Fares get an empty chosen word, so an entry never
        // shows the chosen marker.
        Block?[] column =
        [
            head.Count == 0 ? null : new Text(head),
            entry.About is { } about ? Parts.Line(about, Small) : null,
            entry.Note is { } note ? Parts.Line(note, Muted) : null,
            // A fare on its own line, under the sight - a grid cell this narrow turns every
            // label into a stack of one word a line, and the column says nothing.
            Fares(entry.Fares, ""),
        ];
        // A missing time becomes an empty span, so the time column keeps its fixed width and
        // entries stay aligned.
        return new Row([
            (new Column.Fixed(PaperSizes.MmToPt(24f)),
                new Text([Parts.S(entry.Time ?? "", Muted)])),
            (new Column.Star(), new Stack(column)),
        ])
        {
            // Small vertical padding separates consecutive entries within a day.
            Gap = PaperSizes.MmToPt(3f),
            PadTop = PaperSizes.MmToPt(0.8f), PadBottom = PaperSizes.MmToPt(0.8f),
        };
    }

    /// <summary>
    /// Text styles shared by the helpers below, differing in size and ink. Muted is for secondary
    /// lines, Small for asides and persons, and Hint for the section hints.
    /// </summary>
    private static readonly TextStyle Muted
        = new(9.5f, Ink: Inks.Soft, LineHeight: 1.45f);
    private static readonly TextStyle Small
        = new(9, Ink: Inks.Soft, LineHeight: 1.45f);
    private static readonly TextStyle Hint
        = new(9, Ink: Inks.Quiet, LineHeight: 1.45f);

    /// <summary>
    /// Frame drawn around optional words: a solid rule-ink outline with a 1 mm radius and 1.2 mm
    /// vertical padding.
    /// </summary>
    private static readonly Pill OptionalBox
        = new(Inks.Rule, Dashed: false, Radius: PaperSizes.MmToPt(1f),
            PadY: PaperSizes.MmToPt(1.2f));

    /// <summary>
    /// Lettering inside the optional pill.
    /// </summary>
    private static readonly TextStyle OptionalWords
        = new(8.5f, Ink: Inks.Quiet, LineHeight: 1.45f);

    /// <summary>The fares - captions on their own line, never squeezed into a grid.</summary>
    private static Block? Fares(IReadOnlyList<TripDocumentFare> fares,
        string chosenWord, bool border = true)
    {
        // With no fares, null is returned and the caller simply gets no fare block.
        if (fares.Count == 0) return null;
        return new Box(new Stack(fares.Select(fare =>
        {
            // The tag joins the amount and, for a chosen fare, the chosen word in parentheses,
            // dropping nulls. For example, "€40" chosen with "booked" gives "€40 (booked)". An
            // empty chosen word suppresses the marker.
            var tag = string.Join(" ", new[] { fare.Amount,
                fare.Chosen && chosenWord != "" ? $"({chosenWord})" : null }.Where(p => p is not null));
            List<Span> label = [Parts.S(fare.Label, new TextStyle(9.5f, Weight.SemiBold, Ink: Inks.Body))];
            // An empty tag (no amount, no marker) adds no span after the bold label.
            if (tag != "") label.Add(new Span(" " + Parts.Page(tag), Muted));
            return (Block)new Stack(
                new Text(label),
                fare.Description is { } said
                    ? Parts.Line(said, new TextStyle(9, Ink: Inks.Quiet, LineHeight: 1.45f)) : null)
                { MarginTop = PaperSizes.MmToPt(0.6f), MarginBottom = PaperSizes.MmToPt(0.6f) };
        })))
        {
            // With border false (fares inside a room), there is no hairline and only half the
            // indent, because the room box already draws one.
            PadLeft = border ? PaperSizes.MmToPt(4f) : PaperSizes.MmToPt(2f),
            Left = border ? new Stroke(.5f, Inks.Hairline) : null,
            MarginTop = PaperSizes.MmToPt(1f),
        };
    }

    /// <summary>
    /// One journey or stay: its label in bold, when, detail, about and people under it,
    /// an optional pill, then its fares and its rooms.
    /// </summary>
    private static Block Journey(TripDocumentJourney row, string chosenWord)
    {
        // When and Time are joined by " · ", skipping null or empty parts. "Mon" with "09:10"
        // gives "Mon · 09:10", and if both are missing the line is left out.
        var stamp = string.Join(" · ", new[] { row.When, row.Time }.Where(p => !string.IsNullOrEmpty(p)));
        // The label line is always present. The lines after it appear only when their data exists,
        // and fares come before rooms.
        return new Box(new Stack(
            Parts.Line(row.Label, Parts.Bold),
            stamp == "" ? null : Parts.Line(stamp, Muted),
            row.Detail is { } d ? Parts.Line(d, Muted) : null,
            row.About is { } about ? Parts.Line(about, Small with { Italic = true }) : null,
            row.Persons is { } people ? Parts.Line(people, Small) : null,
            row.Optional is { } word ? new Text([new Span(Parts.Page(word), OptionalWords, OptionalBox)]) : null,
            Fares(row.Fares, chosenWord),
            Rooms(row.Rooms, chosenWord)))
        { PadTop = PaperSizes.MmToPt(1.2f), PadBottom = PaperSizes.MmToPt(1.2f) };
    }

    /// <summary>
    /// The rooms of a stay - each with its people, an optional pill and its own fares under them.
    /// </summary>
    private static Block? Rooms(IReadOnlyList<TripDocumentRoom> rooms, string chosenWord)
    {
        // Stays without rooms get no room block.
        if (rooms.Count == 0) return null;
        return new Box(new Stack(rooms.Select(room =>
        {
            // A room with no persons text still gets an empty headline, so its pill and fares have
            // a line to hang under.
            List<Span> head = [Parts.S(room.Persons ?? "", new TextStyle(9.5f, Weight.SemiBold, Ink: Inks.Body))];
            if (room.Optional is { } word)
            {
                head.Add(new Span(" ", Parts.Plain));
                head.Add(new Span(Parts.Page(word), OptionalWords, OptionalBox));
            }
            // Room fares use the borderless variant to avoid a second hairline inside the room
            // box.
            return (Block)new Stack(
                new Text(head),
                Fares(room.Fares, chosenWord, false))
            { MarginTop = PaperSizes.MmToPt(0.6f), MarginBottom = PaperSizes.MmToPt(0.6f) };
        })))
        {
            PadLeft = PaperSizes.MmToPt(4f),
            Left = new Stroke(.5f, Inks.Hairline),
            MarginTop = PaperSizes.MmToPt(1f),
        };
    }

    /// <summary>
    /// Each extension shows its When line even when it is empty (rendered as ""), then the bold
    /// title, the italic about text and the total.
    /// </summary>
    private static Block Extension(TripDocumentExtension extension) => new Box(new Stack(
        Parts.Line(extension.When ?? "", Muted),
        Parts.Line(extension.Title, Parts.Bold),
        extension.About is { } about ? Parts.Line(about, Small with { Italic = true }) : null,
        extension.Total is { } sum ? Parts.Line(sum, Muted) : null))
    { PadTop = PaperSizes.MmToPt(1.2f), PadBottom = PaperSizes.MmToPt(1.2f) };

    /// <summary>
    /// Cost line: the label fills the flexible column and the amount sits right-aligned in an
    /// auto-width column. A hairline is drawn below unless rule is false.
    /// </summary>
    private static Row CostRow(IReadOnlyList<Span> label, string amount, TextStyle style,
        bool rule = true) => new(
            [
                (new Column.Star(), new Text(label)),
                (new Column.Auto(), new Text([new Span(Parts.Page(amount), style, null, null, true)],
                    Align.Right)),
            ])
        {
            // The 4 mm gap keeps long labels from running into the amount.
            Gap = PaperSizes.MmToPt(4f),
            PadTop = PaperSizes.MmToPt(1.2f), PadBottom = PaperSizes.MmToPt(1.2f),
            RuleBelow = rule ? new Stroke(.3f, Inks.Hairline) : null,
        };

    /// <summary>
    /// Base cost style; the total and optional lines derive from it with "with".
    /// </summary>
    private static readonly TextStyle CostText = new(10);

    /// <summary>
    /// The figures line for line, captions in full, then the stated total, then the optional
    /// group with its ceiling. Nothing here is arithmetic, and a sheet with no figures gets none.
    /// </summary>
    private static Block? CostsTable(TripDocument sheet)
    {
        // The table is dropped only when there are no lines, no total and no optional group. Any
        // one of them is enough to produce it.
        if (sheet.Costs.Count == 0 && sheet.CostTotal is null && sheet.CostOptional is null)
            return null;
        // Each cost line keeps its given label and amount text.
        List<Block> children = [.. sheet.Costs.Select(
            c => CostRow([Parts.S(c.Label, CostText)], c.Amount, CostText))];
        if (sheet.CostTotal is { } total)
        {
            // The total row is semibold and set off by a heavier 0.8 pt text-ink rule above
            // instead of a hairline below.
            var strong = CostText with { Weight = Weight.SemiBold };
            children.Add(new Row([
                (new Column.Star(), new Text([Parts.S(total.Label, strong)])),
                (new Column.Auto(), new Text([new Span(Parts.Page(total.Amount), strong, null, null, true)],
                    Align.Right)),
            ])
            {
                Gap = PaperSizes.MmToPt(4f),
                PadTop = PaperSizes.MmToPt(1.5f), PadBottom = PaperSizes.MmToPt(1.2f),
                RuleAbove = new Stroke(.8f, Inks.Text),
            });
        }
        // The optional group is an italic, tracked caption, then its lines in softer ink, then the
        // ceiling line last if present.
        if (sheet.CostOptional is { } options)
        {
            children.Add(new Box(new Text([Parts.S(options.Label,
                new TextStyle(8.5f, Ink: Inks.Quiet, Tracking: .7f, Italic: true, LineHeight: 1.45f))]))
            { PadTop = PaperSizes.MmToPt(2.5f), PadBottom = PaperSizes.MmToPt(1.2f) });
            var indent = CostText with { Ink = Inks.Soft };
            children.AddRange(options.Lines.Select(
                l => CostRow([Parts.S(l.Label, indent)], l.Amount, indent)));
            if (options.Ceiling is { } ceiling)
                children.Add(CostRow([Parts.S(ceiling.Label, indent)], ceiling.Amount, indent));
        }
        // Children appear in the order appended: lines, total, optional group.
        return new Stack(children);
    }

    /// <summary>
    /// A block per person in the order given, each with its own lines and total;
    /// the hint heads the first.
    /// </summary>
    private static Block? PerPerson(TripDocumentPerPerson? perPerson)
    {
        // With no per-person data, null is returned and Body omits the section.
        if (perPerson is null) return null;
        // The index is taken so the hint can be attached only to the first person, keeping it with
        // that person's block.
        return Parts.Section(perPerson.Label, perPerson.People.Select((share, index) =>
        {
            List<Block> children = [];
            if (index == 0 && perPerson.Hint is { } hint)
                children.Add(Parts.Line(hint, Hint, PaperSizes.MmToPt(2f)));
            // The person's name is a semibold 11 pt heading above their lines.
            children.Add(Parts.Line(share.Person, new TextStyle(11, Weight.SemiBold),
                PaperSizes.MmToPt(1f)));
            foreach (var l in share.Lines)
            {
                // Optional detail is appended to the label in smaller, quieter type, sharing the
                // label's column.
                List<Span> label = [Parts.S(l.Label, CostText)];
                if (l.Detail is { } detail)
                    label.Add(new Span(" " + Parts.Page(detail),
                        new TextStyle(8.5f, Ink: Inks.Quiet, LineHeight: 1.45f)));
                children.Add(CostRow(label, l.Amount, CostText));
            }
            // The person's total uses the same heavy-rule, semibold row as the sheet total.
            if (share.Total is { } sum)
            {
                var total = CostText with { Weight = Weight.SemiBold };
                children.Add(new Row([
                    (new Column.Star(), new Text([Parts.S(sum.Label, total)])),
                    (new Column.Auto(), new Text([new Span(Parts.Page(sum.Amount), total, null, null, true)],
                        Align.Right)),
                ])
                {
                    Gap = PaperSizes.MmToPt(4f),
                    PadTop = PaperSizes.MmToPt(1.5f), PadBottom = PaperSizes.MmToPt(1.2f),
                    RuleAbove = new Stroke(.8f, Inks.Text),
                });
            }
            // Each person's block is flagged Keep, with 3 mm below it to separate people.
            return (Block)new Stack(children) { Keep = true, MarginBottom = PaperSizes.MmToPt(3f) };
        }));
    }
}
