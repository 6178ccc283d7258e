/*
 * Builds an emergency sheet through NotfallRules, renders it with NotfallPdf, and reads the words
 * back with PdfPig to find the title, the entry, the section heading and the page footer. A second
 * test checks that TextLines breaks a single long word holding an emoji across lines when the box
 * is narrow.
 */
using Trail.Engine.Notfall;
using Trail.Print.Layout;
using Trail.Print.Sheets;
using UglyToad.PdfPig;
using Xunit;

namespace Trail.Tests.Print;

public class NotfallSheetPdfTests
{
    [Fact]
    public void NotfallSheetFromEngineDataPrintsItsEntries()
    {
        // No saved areas are passed, so the areas come from the rules' own sections, titled by
        // each section's name.
        var areas = NotfallRules.Areas([], section => section.ToString());
        NotfallEntry[] entries =
        [
            new(Guid.NewGuid(), NotfallRules.Key(NotfallSection.Call), 1, "Hausarzt Berger", "Praxis am Markt", "030 1234567", "", "", []),
        ];
        var sheet = NotfallRules.Sheet(entries, areas, "Notfallblatt", "Familie Weber", "Stand Mai",
            ("Telefon", "E-Mail", "Ort", "Dokument"));

        var pdf = NotfallPdf.Pdf(sheet, new PdfInfo("Notfallblatt", "Weber", new DateTime(2026, 5, 1), new PageFrame("1.5.2026", "Seite {0} von {1}")));

        using var document = PdfDocument.Open(pdf);
        var text = string.Join("\n", document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))));
        Assert.Contains("Notfallblatt", text);
        Assert.Contains("Berger", text);
        Assert.Contains("1234567", text);
        // The section heading is expected in capitals.
        Assert.Contains("CALL", text);
        // The footer pattern gets the page number and the page count filled in.
        Assert.Contains("Seite 1 von 1", text);
    }

    [Fact]
    public void ALongWordHoldingAnEmojiBreaksAcrossLinesOfANarrowBox()
    {
        // The word has no space to break at, so more than one line in a 40-wide box means it is
        // split inside the word.
        var lines = new TextLines([new Span("Geburtstagsüberraschung🎂Planungsliste", new TextStyle())], 40f);

        Assert.True(lines.LineCount > 1);
    }
}
