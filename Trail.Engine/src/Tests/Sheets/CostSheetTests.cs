/*
 * Checks the cost-sheet model two ways. First, a hand-built document is written to JSON and read
 * back, with checks that text, emphasis, nested optional lines and labels survive. Second,
 * JourneyCostSheet.Generate turns a journey of four metadata-tagged entries into a sheet, and the
 * test checks its categories, total emphases and summary.
 */
using Trail.Engine.Travel;
using Trail.Engine.Travel.Sheets;

namespace Trail.Engine.Tests.Sheets;

public class CostSheetTests
{
    [Test]
    public async Task Serializes_rows()
    {
        // Each list holds one element, so the assertions can use Single, which also fails if
        // serialization drops or duplicates an item.
        var document = new CostSheetDocument(
            [new CostSheetRow("Booking", "Transport", "Paid", "100 EUR", "2026-08-01", "AB12CD", "booking.pdf")],
            [new CostSheetTotalRow("Total", "100 EUR", "", CostSheetEmphasis.Strong)],
            [new CostSheetLine("Transfer", "10 EUR")],
            [new CostSheetOptional("Extras", [new CostSheetLine("Tax", "5 EUR")])],
            [new CostSheetSummary("Budget", "200")],
            new CostSheetLabels("Paid", "Due", "Booking", "Category", "Status", "Amount", "Date", "Reference"));

        var serialized = await CostSheetJson.Serialize(document);
        var parsed = await CostSheetJson.Parse(serialized);

        await Assert.That(parsed.Rows.Single().Label).IsEqualTo("Booking");
        await Assert.That(parsed.Totals.Single().Emphasis).IsEqualTo(CostSheetEmphasis.Strong);
        await Assert.That(parsed.Optionals.Single().Lines.Single().Amount).IsEqualTo("5 EUR");
        // Bookings is the first positional argument of CostSheetLabels, so reading back "Paid"
        // shows the labels kept their positions through the round trip.
        await Assert.That(parsed.Labels.Bookings).IsEqualTo("Paid");
    }

    [Test]
    public async Task Journey_cost_sheet_sorts_bookings_from_metadata()
    {
        // There are four entries but only two booking categories are expected below, so the
        // cost-sheet PDF and the notes file must yield no rows.
        var journey = new JourneyDocument(
            "2026-02-10_Lunar_iris",
            [new JourneyDocumentSection("Facts", [
                new JourneyDocumentEntry("cost-sheet.pdf", "", "PDF", 0, SetOf(("Document Type", "Cost sheet"), ("Generated", "2026-08-24"))),
                new JourneyDocumentEntry("activity.pdf", "", "PDF", 0, SetOf(("Document Type", "Activity Exercise"), ("Generated", "2026-08-24"))),
                new JourneyDocumentEntry("transport.pdf", "", "PDF", 0, SetOf(("Document Type", "Transport Fare"), ("Generated", "2026-08-24"))),
                new JourneyDocumentEntry("notes.txt", "", "TXT", 0, SetOf(("Document Type", "Notes"), ("Generated", "2026-08-24"))),
            ])]);

        var sheet = JourneyCostSheet.Generate(journey,
            new CostSheetLabels("Bookings", "Total settlement", "Booking", "Category", "Status", "Amount", "Date", "Reference"));

        await Assert.That(sheet.Rows.Select(row => row.Category)).IsEquivalentTo(["Transport", "Activities"]);
        await Assert.That(sheet.Totals.Select(row => row.Emphasis)).IsEquivalentTo([CostSheetEmphasis.Subtotal, CostSheetEmphasis.Strong]);
        await Assert.That(sheet.Summaries.Single().Label).IsEqualTo("Documents");
        // The summary value is compared as the text "2", because CostSheetSummary holds strings
        // rather than numbers.
        await Assert.That(sheet.Summaries.Single().Value).IsEqualTo("2");

        // This static local function can be called above its declaration, and it builds each
        // entry's metadata list from key/value tuples.
        static List<(string Key, string Value)> SetOf(params (string Key, string Value)[] items) => [.. items];
    }
}
