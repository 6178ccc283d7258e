using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>
/// The sheet for one trip: header and description, hero photo, highlights,
/// overview, cabins, facts, gallery, trip dates, then the caveat and footer.
/// </summary>
public static class ProspectPdf
{
    /// <summary>Gallery captions: small, in soft ink.</summary>
    private static readonly TextStyle Caption = new(8.5f, Weight.Regular, Ink: Inks.Soft);

    /// <summary>The sheet as PDF bytes.</summary>
    public static byte[] Pdf(Prospect sheet, PdfInfo info) => Paper.Pdf(Body(sheet), info);

    /// <summary>The sheet with no page yet: the header first, the rest stacks below it.</summary>
    public static Block Body(Prospect sheet)
        => new Stack(
            Parts.Header(sheet.Title,
                string.IsNullOrWhiteSpace(sheet.Description) ? null
                    : new Text([Parts.S(sheet.Description, new TextStyle(12, Weight.Regular, Tracking: 0.2f, Ink: Inks.Soft))])
                    {
                        // 2 * Mm is 2 mm, about 5.67 pt; the space under the description only
                        // exists when a description is present, since a blank one yields null
                        // here.
                        MarginBottom = 2 * Mm,
                    },
                sheet.Meta),
            sheet.Hero is null ? null : new Stack(new Picture(sheet.Hero.File, 2 * Mm)) { MarginBottom = 5 * Mm },
            Parts.Section(sheet.Labels.Highlights,
                sheet.Highlights.Count == 0 ? [] : [Parts.Highlights(sheet.Highlights)]),
            Parts.Section(sheet.Labels.Overview, Parts.ProseSections(sheet.Overview)),
            Parts.Section(sheet.Labels.Cabins, sheet.Cabins.Select(Cabin)),
            sheet.Facts.Count == 0 ? null : Parts.Section(sheet.Labels.Facts, [Facts(sheet.Facts)]),
            sheet.Gallery.Count == 0 ? null
                : Parts.Section(sheet.Labels.Gallery,
                    [new Gallery([.. sheet.Gallery.Select(p => (p.File, p.Caption))], Caption, 3, 3 * Mm)]),
            sheet.Trips.Count == 0 ? null : Parts.Section(sheet.Labels.Trips, [Trips(sheet.Trips)]),
            Parts.Footer(sheet.Caveat, sheet.Footer));

    /// <summary>One cabin: its photo beside its name and copy, a hairline under it.</summary>
    private static Block Cabin(ProspectCabin cabin)
        => new Box(new Row([
            (new Column.Fixed(52 * Mm), new Picture(cabin.Picture?.File, 1.5f * Mm)),
            (new Column.Star(1), new Stack(
                new Text([Parts.S(cabin.Name, new TextStyle(11, Weight.SemiBold))]) { MarginBottom = Mm },
                string.IsNullOrWhiteSpace(cabin.Description) ? null
                    : new Text([Parts.S(cabin.Description, new TextStyle(9.5f, Weight.Regular, Ink: Inks.Body))]))),
        ]) { Gap = 4 * Mm })
        { PadTop = 2 * Mm, PadBottom = 2 * Mm, Bottom = new Stroke(0.3f, Inks.Hairline) };

    /// <summary>Key/value rows: the label beside the value, a hairline under each.</summary>
    private static Block Facts(IReadOnlyList<ProspectFact> facts)
        => new Stack(facts.Select(fact =>
            (Block)new Row([
                (new Column.Fixed(45 * Mm), new Text([Parts.S(fact.Label, new TextStyle(10, Weight.Regular, Ink: Inks.Soft))])),
                (new Column.Star(1), new Text([Parts.S(fact.Value, new TextStyle(10, Weight.Regular))])),
            ])
            { PadTop = 1.2f * Mm, PadBottom = 1.2f * Mm, RuleBelow = new Stroke(0.3f, Inks.Hairline) }));

    /// <summary>Trip occurrences: title, then the date in soft ink, hairlined.</summary>
    private static Block Trips(IReadOnlyList<ProspectTrip> trips)
        => new Stack(trips.Select(trip =>
        {
            // The pattern only matches a non-null, non-empty date, so a trip without one prints
            // its title alone. The two leading spaces separate the date from the title on the same
            // line.
            Span[] note = trip.When is { Length: > 0 } date
                ? [new Span("  " + Parts.Page(date), new TextStyle(10, Weight.Regular, Ink: Inks.Soft))]
                : [];
            // The cast makes the lambda return Block, so the Select yields the sequence of blocks
            // the Stack takes rather than a sequence of Box.
            return (Block)new Box(new Text([Parts.S(trip.Title, new TextStyle(10, Weight.Regular)), .. note]))
            {
                // 1.2 * Mm is about 3.4 pt above and below each trip, the same padding the fact
                // rows use, so both lists share one rhythm.
                PadTop = 1.2f * Mm,
                PadBottom = 1.2f * Mm,
                Bottom = new Stroke(0.3f, Inks.Hairline),
            };
        }));
}
