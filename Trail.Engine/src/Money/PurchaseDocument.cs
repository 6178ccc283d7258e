using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Trail.Engine.Ledger;
using Trail.Engine.Seed;
using UglyToad.PdfPig;

namespace Trail.Engine.Money;

/// <summary>
/// One row office→stock, recorded as the goods land.
/// </summary>
/// <remarks>
///2026-09-17 — Every delivery is immutable once recorded; what comes after is a new <see cref="PurchaseDelivery"/> appended to the list.
///</remarks>
public sealed record PurchaseDelivery
{
	/// <summary>
	/// The day the goods landed.
	/// </summary>
	public string? Date { get; init; }

	/// <summary>
	/// What was delivered.
	/// </summary>
	public IReadOnlyList<DeliveredLine> Items { get; init; } = [];

	/// <summary>
	/// A free remark on the delivery, null when none was written.
	/// </summary>
	public string? Note { get; init; }
}

/// <summary>
/// A purchase — something we bought, the immutable source of its own expense.
/// </summary>
/// <remarks>
/// <para>Nothing here is derived from the ledger. A purchase owns its <see cref="Items"/> outright, its <see cref="Amount"/>, its <see cref="Currency"/> and its <see cref="Date"/>, so crafting a posting from it reads its own fields.</para>
/// </remarks>
public sealed record Purchase
{
	/// <summary>
	/// What it is, for a person to recognise. Leave empty and the expense shows the item's title instead.
	/// </summary>
	public string Title { get; init; } = "";

	/// <summary>
	/// <para>A supplier-given concatenation of writing + number — the invoice code on a letterhead like <c>18S26080112115</c>, blank where the supplier gives none.</para>
	/// <para>It is somebody else's reference, kept verbatim, never invented.</para>
	/// </summary>
	public string Reference { get; init; } = "";

	/// <summary>
	/// The company it was bought from.
	/// </summary>
	public string? CompanyTitle { get; init; }

	/// <summary>
	/// The area it belongs to.
	/// </summary>
	public string? AreaTitle { get; init; }

	/// <summary>
	/// The project it belongs to. Never a default — null when the folder carries none.
	/// </summary>
	public string? ProjectTitle { get; init; }

	/// <summary>
	/// The category it posts to — a purchase's whole point is that somebody spent it, somewhere.
	/// </summary>
	public string? Category { get; init; }

	/// <summary>
	/// Where it is in the pipeline. Absent reads as <see cref="PurchaseStatus.Ordered"/>.
	/// </summary>
	public PurchaseStatus Status { get; init; } = PurchaseStatus.Ordered;

	/// <summary>
	/// <para>The day it was ordered — the folder's date — not when it lands.</para>
	/// <para>Null when the folder named no date at all.</para>
	/// </summary>
	public string? Date { get; init; }

	/// <summary>
	/// <para>The day it is expected to land — a promise, not a fact, so it may read later than <see cref="Date"/>.</para>
	/// <para>What the purchase calendar screen places it by; null when nothing was promised, which it shows as ordered that same day.</para>
	/// </summary>
	public string? DeliveryDate { get; init; }

	/// <summary>
	/// <para>What the company was charged, in <see cref="Currency"/> — exactly when known, null when still estimated.</para>
	/// <para>Known vs estimated is read from where this value came from; the file does not say.</para>
	/// </summary>
	public decimal? Amount { get; init; }

	/// <summary>
	/// The currency <see cref="Amount"/> is in — an *upper*-case ISO code.
	/// </summary>
	public string? Currency { get; init; }

	/// <summary>
	/// What was knocked off, in <see cref="Currency"/> — a positive amount deducted from the subtotal, <c>null</c> when there was none.
	/// </summary>
	/// <remarks>
	///2026-09-18 — Stored as the positive number the supplier wrote, never as a negative, so <c>sum</c> and display agree on the sign they mean.
	///</remarks>
	public decimal? Discount { get; init; }

	/// <summary>
	/// What the goods' transport was charged, in <see cref="Currency"/> — a positive amount added to the subtotal, <c>null</c> when there was none.
	/// </summary>
	public decimal? Shipping { get; init; }

	/// <summary>
	/// <para>The VAT rate applied to the goods, in percent — say, 20.</para>
	/// <para>Null when no VAT was charged; a VAT-exempt supplier leaves the figure blank rather than writing zero.</para>
	/// </summary>
	public decimal? VatRate { get; init; }

	/// <summary>
	/// <para>The VAT amount itself, in <see cref="Currency"/> — exactly when the purchase recorded it, null when only a rate was known.</para>
	/// <para>Derivable from the subtotal and the rate, so a purchase may carry it as a cross-check rather than a necessity.</para>
	/// </summary>
	public decimal? VatAmount { get; init; }

	/// <summary>
	/// What was bought.
	/// </summary>
	public IReadOnlyList<ExpenseLine> Items { get; init; } = [];

	/// <summary>
	/// <para>What has been received so far, oldest first — each a row office→stock the day it landed.</para>
	/// <para>Appended to, never edited: how far along the purchase is follows from this list, so letting an entry change afterward would make yesterday's stock disagree with today's order screen.</para>
	/// </summary>
	public IReadOnlyList<PurchaseDelivery> Deliveries { get; init; } = [];

	/// <summary>
	/// <para>The documents filed for this purchase.</para>
	/// <para>By convention the invoice — it is the stated <see cref="Amount"/> and who to pay — and it is whose name becomes the expense's bill, with the delivery note and the bill of lading filed beside it as they arrive.</para>
	/// </summary>
	public IReadOnlyList<string> DocumentPaths { get; init; } = [];

	/// <summary>
	/// <para>The title of the purchase entry that is the bill behind this one, filed and named under its supplier — <c>null</c> when no bill has ever been written, which is not the same as a purchase being unusable.</para>
	/// <para>(The ledger's purchase-bill layout, 2026-07-13.)</para>
	/// </summary>
	public string? BillTitle { get; init; }

	/// <summary>
	/// <para>Every purchase the seed describes, each carried over behind its own format marker as-is.</para>
	/// <para>What buying is for, and what the trail's company buys (2022-09-01): an immutable purchase with its own items, amount, currency and date, and the expense is derived from that instead of copied into it, since the field stayed unused in the seed's own historical expenses.</para>
	/// </summary>
	public static IReadOnlyList<Purchase> From(SeedFolder folder) =>
		[.. from entry in folder.Family("nodatrail", "purchase")
				select JsonSerializer.Deserialize<Purchase>(entry.Record, SeedFolder.Json) ?? throw new SeedException(entry.Path + ": purchase record is empty.")];
}

/// <summary>
/// <para>The derivations over a <see cref="Purchase"/>, kept out of the record itself.</para>
/// <para>Nothing here is stored: every figure follows from what the purchase already carries.</para>
/// </summary>
public static partial class Purchases
{
	/// <summary>
	/// Sums a purchase's items, or <c>null</c> when no item states a price — a purchase may ride entirely on its own amount.
	/// </summary>
	public static decimal? Subtotal(Purchase purchase) => Totals.LinesSubtotal(purchase.Items);

	/// <summary>
	/// The order's own total computed back from its parts — <see cref="Subtotal"/> less any discount and plus any shipping — or <c>null</c> when no item states a price.
	/// </summary>
	public static decimal? ComputedTotalOf(Purchase purchase) => Totals.AdjustedTotal(Subtotal(purchase), purchase.Discount, purchase.Shipping);

	/// <summary>
	/// Whether the receipt or invoice's own stated total disagrees with the order's computed one — flag only, never prefer one to the other, and never prompt the writer (2021-09-07).
	/// </summary>
	public static bool TotalsDisagree(Purchase purchase) => Totals.StatedDisagreesWithComputed(purchase.Amount, ComputedTotalOf(purchase));

	/// <summary>
	/// The VAT embedded in the purchase — the stated <see cref="Purchase.VatAmount"/> when one was recorded, otherwise whichever of the stated and computed totals is in use computed out at <see cref="Purchase.VatRate"/> (2022-09-01: the document states what was charged, the rate is kept too).
	/// </summary>
	public static decimal? IncludedVat(Purchase purchase) => Totals.IncludedVatOf(purchase.Amount ?? ComputedTotalOf(purchase), purchase.VatRate, purchase.VatAmount);

	/// <summary>
	/// The /code/ filename stem a purchase on <paramref name="date"/> with this <paramref name="reference"/> is filed under — <c>2024-09-26-117489</c>, or just the date when there is no reference (2021-09-23: client GUIDs went away, the UUID file paths with them).
	/// </summary>
	public static string FilenameStem(DateOnly date, string reference)
	{
		// The ISO day always leads the stem, so stems sort by date and the fixed-width date group
		// in FilenamePattern can find where the reference starts.
		var day = IsoDays.Format(date);
		// Trimmed so a reference typed with padding, or one made only of spaces, never leaves a
		// trailing hyphen or inner spaces in the stem; an all-space reference yields the bare
		// date, exactly as an empty one does.
		var kept = reference.Trim();
		// The hyphen joins date and reference only when something is left, so "2024-09-26" plus
		// "117489" gives "2024-09-26-117489" and plus "" gives "2024-09-26"; ParseFilenameStem
		// reads both shapes back.
		return kept.Length > 0 ? day + "-" + kept : day;
	}

	/// <summary>
	/// Reads a purchase's /code/ filenames back into a date and, when one was given, its reference — <c>null</c> ⟺ the name is not a purchase's.
	/// </summary>
	public static PurchaseFilenameParts? ParseFilenameStem(string stem)
	{
		// Trimmed before matching because the pattern anchors at both ends with ^ and \z; a stray
		// leading space or trailing newline would otherwise make a valid name read as not a
		// purchase's.
		var match = FilenamePattern().Match(stem.Trim());
		if (!match.Success) return null;
		// Group 2 is optional, so a date-only name gives an unmatched group; an unmatched group's
		// Value is already empty, and the Success check makes the empty reference explicit rather
		// than relying on that.
		return new PurchaseFilenameParts(match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value : "");
	}

	/// <summary>
	/// What an order has booked but not yet put on stock — quantity *ordered* minus quantity *received* per line, matched by name, every quantity counted at one (2021-09-23).
	/// </summary>
	/// <param name="items">The order's tender lines; the sale twin is the bill's.</param>
	/// <param name="deliveries">The deliveries recorded so far, in any order.</param>
	/// <returns>The lines with something left, in the order the order names them; empty exactly when every line is on stock.</returns>
	public static IReadOnlyList<Counted> OutstandingLines(IEnumerable<ExpenseLine> items, IEnumerable<PurchaseDelivery> deliveries) => Fulfilment.OutstandingOf(
		from line in items select AsCounted(line),
		DeliveredLines(deliveries));

	/// <summary>
	/// <para>The status a purchase is *shown* at: where it lies in the pipeline — <c>ordered</c> while no delivery is on file, <c>partial</c> once some of the order has arrived, <c>delivered</c> once all of it has — for a purchase that has not been closed off.</para>
	/// </summary>
	/// <remarks>
	/// <para>A <c>returned</c> or <c>cancelled</c> note ends the story whatever the deliveries say, so a received-then-returned purchase has nothing outstanding and would otherwise be shown *delivered*; the note wins the screen. Only what the writer wrote is ever filed (2021-09-18).</para>
	/// </remarks>
	/// <param name="written">The entry's own note, as written.</param>
	/// <param name="items">The order's tender lines.</param>
	/// <param name="deliveries">The deliveries recorded so far, counted the same way <see cref="Fulfilment"/> counts them.</param>
	public static PurchaseShownStatus StatusOf(PurchaseStatus written, IEnumerable<ExpenseLine> items, IReadOnlyCollection<PurchaseDelivery> deliveries)
	{
		// Returned and Cancelled are checked before any delivery arithmetic so the written note
		// wins even when every line has arrived. With no deliveries on file the note is shown as
		// written too, so a purchase noted Delivered with an empty list still shows Delivered
		// rather than Ordered.
		if (written is PurchaseStatus.Returned or PurchaseStatus.Cancelled || deliveries.Count == 0) return Shown(written);
		// Only reached with at least one delivery on file and a note that is neither Returned nor
		// Cancelled; a FulfilmentState outside Some and All falls back to Ordered, so a note of
		// Delivered is overridden here by what the deliveries actually cover.
		return Fulfilment.FulfilmentOf([.. from line in items select AsCounted(line)], DeliveredLines(deliveries)) switch
		{
			FulfilmentState.Some => PurchaseShownStatus.Partial,
			FulfilmentState.All => PurchaseShownStatus.Delivered,
			_ => PurchaseShownStatus.Ordered,
		};
	}

	/// <summary>
	/// The status a <paramref name="purchase"/> is shown at — <see cref="StatusOf(PurchaseStatus, IEnumerable{ExpenseLine}, IReadOnlyCollection{PurchaseDelivery})"/> over its own parts.
	/// </summary>
	public static PurchaseShownStatus StatusOf(Purchase purchase) => StatusOf(purchase.Status, purchase.Items, purchase.Deliveries);

	/// <summary>
	/// A written note as it is shown: a note outside the pipeline shows exactly as written, the three pipeline notes as the state they claim.
	/// </summary>
	private static PurchaseShownStatus Shown(PurchaseStatus status) => status switch
	{
		PurchaseStatus.Ordered => PurchaseShownStatus.Ordered,
		PurchaseStatus.Delivered => PurchaseShownStatus.Delivered,
		PurchaseStatus.Returned => PurchaseShownStatus.Returned,
		_ => PurchaseShownStatus.Cancelled,
	};

	/// <summary>
	/// A bought line as the fulfilment arithmetic sees it — trimmed name, atomic quantity.
	/// </summary>
	private static Counted AsCounted(ExpenseLine line) => new(line.Name.Trim(), Math.Max(1, line.Quantity));

	/// <summary>
	/// The lines the deliveries carry, flattened in delivery order — what "received" is made of.
	/// </summary>
	private static List<Counted> DeliveredLines(IEnumerable<PurchaseDelivery> deliveries) =>
		[.. deliveries.SelectMany(delivery => delivery.Items).Select(line => new Counted(line.Name, line.Quantity))];

	/// <summary>
	/// A /code/ filename: a leading ISO date, and optionally the reference the writer typed after it — <c>null</c> marks the name as not a purchase's (2021-09-23: a reference is the writer's own concatenation of writing + number, anything beyond letters and digits — the hyphen included — counts as part of it, so a hyphenated reference survives naming and parsing both).
	/// </summary>
	[GeneratedRegex(@"^([0-9]{4}-[0-9]{2}-[0-9]{2})(?:-([^\n\r\u2028\u2029]+))?\z")]
	private static partial Regex FilenamePattern();
}

/// <summary>
/// The date and reference carried by a /code/ filename.
/// </summary>
/// <param name="Date">The ISO day — <c>2024-09-26</c>.</param>
/// <param name="Reference">The writer's own reference, verbatim — empty when the filename stopped at the date.</param>
public sealed record PurchaseFilenameParts(string Date, string Reference)
{
	/// <summary>
	/// Splits the record back into its positional parts — the ISO day and the reference, verbatim, empty when the filename stopped at the date.
	/// </summary>
	public void Deconstruct(out string Date, out string Reference)
	{
		// Copies each positional property into the out parameter of the same name; this.Date is
		// the property, while the bare Date is the out parameter, so dropping "this." would assign
		// the parameter to itself.
		Date = this.Date;
		Reference = this.Reference;
	}
}

/// <summary>
/// One word of a receipt, located along the run's length.
/// </summary>
/// <param name="Text">The word as it was imaged.</param>
/// <param name="X">Its start along the run's reading direction, in points — the <em>top edge</em> for a portrait run, whose letters lie leaning right (clockwise, <c>CCW=-90</c>).</param>
public sealed record ReceiptWord(string Text, double X)
{
	/// <summary>
	/// Splits the record back into its positional parts — the image's text and its along-the-run start, in points.
	/// </summary>
	public void Deconstruct(out string Text, out double X)
	{
		// Same shape as PurchaseFilenameParts.Deconstruct: "this." picks the property over the out
		// parameter that shares its name, so the assignment does not become a self-assignment.
		Text = this.Text;
		X = this.X;
	}
}
