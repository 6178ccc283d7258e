/*
 * Builds the emergency contact sheet as one vertical stack: a header with title and subtitle, then
 * one section per sheet section holding its entries, then a small muted footer line. Pdf hands
 * that stack, with info, to Paper.Pdf.
 */
using Trail.Engine.Notfall;
using Trail.Print.Layout;

namespace Trail.Print.Sheets;

/// <summary>The Notfallblatt — a plain contact sheet, no cover page.</summary>
public static class NotfallPdf
{
    /// <summary>The PDF bytes.</summary>
    public static byte[] Pdf(NotfallSheet sheet, PdfInfo info)
    {
        return Paper.Pdf(Body(sheet), info);
    }

    /// <summary>The header, every section and the footer line.</summary>
    public static Block Body(NotfallSheet sheet)
    {
        var blocks = new List<Block> { Parts.Header(sheet.Title, null, [sheet.Subtitle]) };
        // Parts.Section keeps each heading together with its first entry.
        blocks.AddRange(sheet.Sections.Select(section =>
            Parts.Section(section.Heading, section.Entries.Select(Entry))!));
        // 6 mm above separates the footer from the last section.
        blocks.Add(Parts.Line(sheet.Footer, new TextStyle(8.5f, Weight.Regular, false, Inks.Quiet, 0f, false, 1.45f), 0, 6 * Tokens.Mm));
        return new Stack(blocks);
    }

    private static Block Entry(NotfallSheetEntry entry)
    {
        // The title gets 2 mm above and 1 mm below. Each following line gets only 0.6 mm below.
        List<Block> blocks = [Parts.Line(entry.Title, EntryTitle, Tokens.Mm, 2 * Tokens.Mm)];
        blocks.AddRange(entry.Lines.Select(line => Parts.Line(line, EntryLine, 0.6f * Tokens.Mm, 0)));
        return new Stack(blocks);
    }

    private static readonly TextStyle EntryTitle = new(12f, Weight.SemiBold, false, null, 0f, false, 1.45f);

    private static readonly TextStyle EntryLine = new(11f, Weight.Regular, false, null, 0f, false, 1.45f);
}
