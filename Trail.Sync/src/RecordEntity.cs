/*
 * Stores records of many families as JSON blobs in the record table and reads and writes their
 * fields by dotted path. Each static instance pairs a family name with the field whose presence
 * permits creation and the list of fields it syncs. FindAsync locates a row by Uid and family,
 * first in the database and then among tracked unsaved rows. CreateAsync seeds a family-specific
 * skeleton, writes the incoming values through Put and adds the row. GetAsync and SetAsync reparse
 * the stored JSON on every call, and none of the methods calls SaveChanges.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

/// <summary>
/// Syncs the records of one family. Each record is kept whole as a JSON
/// object in the record table, and its fields are dotted paths into it.
/// A record created here starts with the fields that came with it.
/// </summary>
internal sealed class RecordEntity(string family, string creates, params string[] fields) : ISyncEntity
{
	/// <summary>
	/// Serves as Name, filters the Family column, forms the middle segment of the path, and selects
	/// the budget and trip branches in CreateAsync and Value.
	/// </summary>
	private readonly string _family = family;
	/// <summary>
	/// The one field that must appear in an incoming field set before Creates allows a new row.
	/// </summary>
	private readonly string _creates = creates;

	/// <summary>
	/// No Source is set here, so bill rows take the default source; the same holds for Purchase,
	/// Recurring, Budget and the four families built from ParaCommon.
	/// </summary>
	public static readonly RecordEntity Bill = new("bill", "title",
		"title", "companyTitle", "areaTitle", "category", "amount", "currency", "issueDate", "dueDate", "paidDate",
		"reference", "documentPaths", "direction", "recurringTitle", "purchaseTitle", "account", "lines", "paidFrom",
		"statedStatus", "paymentEntered");

	public static readonly RecordEntity Purchase = new("purchase", "title",
		"title", "reference", "companyTitle", "areaTitle", "projectTitle", "category", "status", "date", "deliveryDate",
		"amount", "currency", "discount", "shipping", "vatRate", "vatAmount", "items", "deliveries", "documentPaths",
		"billTitle");

	public static readonly RecordEntity Recurring = new("recurring", "title",
		"title", "companyTitle", "areaTitle", "category", "amount", "currency", "cadence", "interval", "startDate",
		"endDate", "status", "documentPaths", "account", "reference");

	/// <summary>
	/// Budget is created on "period", not "title", and CreateAsync gives it a "lines" array that
	/// its field list does not name.
	/// </summary>
	public static readonly RecordEntity Budget = new("budget", "period",
		"title", "period", "currency", "closedThrough", "via");

	/// <summary>
	/// Its "note." entries make CreateAsync build a nested note object for every family that
	/// includes this list.
	/// </summary>
	private static readonly string[] ParaCommon =
		["title", "archived", "summary", "note.image", "note.priority", "note.archived"];

	public static readonly RecordEntity Area = new("area", "title", ParaCommon);

	/// <summary>
	/// The added "note." paths are written inside the note object by Put, not as top-level members
	/// with dots in their names.
	/// </summary>
	public static readonly RecordEntity Goal = new("goal", "title",
		[.. ParaCommon, "note.areaTitle", "note.status", "note.deadline", "note.achieved", "note.closed"]);

	public static readonly RecordEntity Project = new("project", "title",
		[.. ParaCommon, "note.goalTitles", "note.areaTitle", "note.status", "note.deadline", "note.completed", "note.closed"]);

	public static readonly RecordEntity Resource = new("resource", "title",
		[.. ParaCommon, "note.areaTitle", "note.topic", "note.source", "note.tags"]);

	/// <summary>
	/// Appended to the country, state, city, place, vehicle and excursion field lists.
	/// </summary>
	private static readonly string[] Cover = ["description", "image", "gallery", "highlights", "summary"];

	/// <summary>
	/// The initializer replaces the default source, and CreateAsync also seeds one empty array for
	/// each name in TripLines.Lists.
	/// </summary>
	public static readonly RecordEntity Trip = new("trip", "title",
		"title", "subtitle", "image", "highlights", "gallery", "countryTitle", "cityTitles", "departure", "return",
		"currency", "budget", "rates", "travelType", "travelStatus", "reviewStatus", "rating", "personTitles",
		"extendsTitle", "days", "archived", "archivedOn", "summary") { Source = "apertrail" };

	public static readonly RecordEntity Booking = new("booking", "title",
		"title", "tripTitle", "category", "status", "supplierTitle", "placeTitle", "date", "amount", "currency",
		"reference", "payerTitle", "forTitles", "documentPath", "posting") { Source = "apertrail" };

	public static readonly RecordEntity Country = new("country", "title",
		["title", "capitalTitle", .. Cover]) { Source = "apertrail" };

	public static readonly RecordEntity State = new("state", "title",
		["title", "countryTitle", "capitalTitle", .. Cover]) { Source = "apertrail" };

	public static readonly RecordEntity City = new("city", "title",
		["title", "countryTitle", "stateTitle", "geoLocation", "tags", .. Cover]) { Source = "apertrail" };

	public static readonly RecordEntity Place = new("place", "title",
		["kind", "title", "countryTitle", "cityTitle", "geoLocation", "tags", "address", "website", "rating",
		"accommodationType", "accommodationStatus", "fnbType", "photoSpot", .. Cover]) { Source = "apertrail" };

	public static readonly RecordEntity Vehicle = new("vehicle", "title",
		["title", "mode", "operatorTitle", "built", "refurbished", "capacity", "length", "tonnage", "website",
		"deckPlan", "cabins", .. Cover]) { Source = "apertrail" };

	public static readonly RecordEntity Excursion = new("excursion", "title",
		["title", "operatorTitle", "duration", "code", "countryTitle", "cityTitle", "website", .. Cover]) { Source = "apertrail" };

	public static readonly RecordEntity Meal = new("meal", "title",
		"title", "image", "description", "servings", "servingSize", "reheatTime", "reheatTemp", "reheatAppliance",
		"supplierTitle", "line", "price", "priceCurrency", "diet", "allergens", "ingredients", "tags",
		"caloriesPer100g", "kjPer100g", "macronutrients", "micronutrients", "calories", "kj", "protein", "fat",
		"carbs", "favorite", "lastEaten", "eatenCount", "reheating", "notes", "sections", "created", "modified") { Source = "culitrail" };

	/// <summary>
	/// Meal entries are created on "week" rather than on a title.
	/// </summary>
	public static readonly RecordEntity MealEntry = new("mealEntry", "week",
		"week", "personTitle", "mealTitle", "label", "day", "slot", "eaten", "rating", "time", "note", "leftovers",
		"entryId", "position", "planPath") { Source = "culitrail" };

	public static readonly RecordEntity MealOrder = new("mealOrder", "title",
		"title", "number", "companyTitle", "orderDate", "deliveryDate", "price", "priceCurrency", "discount",
		"shipping", "vatRate", "vatAmount", "selections", "created", "modified") { Source = "culitrail" };

	public static readonly RecordEntity MealDelivery = new("mealDelivery", "title",
		"title", "deliveryDate", "orderTitles", "items", "created") { Source = "culitrail" };

	public static readonly RecordEntity NoteText = new("noteText", "about", "about", "text") { Source = "app" };

	public static readonly RecordEntity Receipts = new("receipts", "entry", "entry", "documentPaths") { Source = "app" };

	public static readonly RecordEntity AccountStatements = new("accountStatements", "about",
		"about", "documentPaths", "coveredBy", "notNeeded", "noStatements") { Source = "app" };

	public static readonly RecordEntity TaxYear = new("taxYear", "about",
		"about", "returnPaths", "assessmentPaths", "paymentPaths", "evidencePaths") { Source = "app" };

	public static readonly RecordEntity Documents = new("documents", "about", "about", "documentPaths") { Source = "app" };

	public static readonly RecordEntity Notfall = new("notfall", "section",
		"section", "order", "title", "text", "phone", "email", "location", "documentPaths") { Source = "app" };

	public static readonly RecordEntity NotfallArea = new("notfallArea", "title", "title", "order") { Source = "app" };

	/// <summary>
	/// The field lists for this and the following families come from their store classes and are
	/// passed on as given.
	/// </summary>
	public static readonly RecordEntity Safe = new("safe", "title", SafeStore.Fields) { Source = "app" };

	public static readonly RecordEntity HealthPerson = new("healthPerson", "name", HealthStore.PersonFields) { Source = "app" };

	public static readonly RecordEntity HealthReading = new("healthReading", "at", HealthStore.ReadingFields) { Source = "app" };

	public static readonly RecordEntity HealthMedication = new("healthMedication", "name", HealthStore.MedicationFields) { Source = "app" };

	public static readonly RecordEntity HealthDose = new("healthDose", "medication", HealthStore.DoseFields) { Source = "app" };

	public static readonly RecordEntity HealthVisit = new("healthVisit", "day", HealthStore.VisitFields) { Source = "app" };

	/// <summary>
	/// Appends "board" to the store's fields, so the ticket record syncs one member beyond that
	/// list.
	/// </summary>
	public static readonly RecordEntity Ticket = new("ticket", "title", [.. TicketStore.Fields, "board"]) { Source = "business" };

	/// <summary>
	/// ToArray turns the source into the string[] that the params parameter needs.
	/// </summary>
	public static readonly RecordEntity TicketComment = new("ticketComment", "ticket", TicketStore.CommentFields.ToArray()) { Source = "business" };

	public static readonly RecordEntity Defect = new("defect", "title", [.. DefectStore.Fields, "board"]) { Source = "business" };

	public static readonly RecordEntity DefectComment = new("defectComment", "defect", DefectStore.CommentFields.ToArray()) { Source = "business" };

	public static readonly RecordEntity Calendar = new("calendar", "name", Calendars.Fields.ToArray()) { Source = "app" };

	public static readonly RecordEntity CalendarConnection = new("calendarConnection", "calendar", Calendars.ConnectionFields.ToArray()) { Source = "app" };

	public static readonly RecordEntity ProcessGroup = new("processGroup", "title", ProcessStore.GroupFields) { Source = "app" };

	public static readonly RecordEntity Process = new("process", "group", ProcessStore.ProcessFields) { Source = "app" };

	public static readonly RecordEntity ProcessStep = new("processStep", "process", ProcessStore.StepFields) { Source = "app" };

	public static readonly RecordEntity ProcessLink = new("processLink", "step", ProcessStore.LinkFields) { Source = "app" };

	public static readonly RecordEntity QuickLink = new("quickLink", "title", ProcessStore.QuickLinkFields) { Source = "app" };

	public static readonly RecordEntity StoragePlace = new("storagePlace", "name", ProcessStore.PlaceFields) { Source = "app" };

	public static readonly RecordEntity StoragePlaceSeen = new("storagePlaceSeen", "place", ProcessStore.SeenFields) { Source = "app" };

	public static readonly RecordEntity ContactList = new("contactList", "title", ContactLists.Fields.ToArray()) { Source = "app" };

	public static readonly RecordEntity RetirementPlan = new("retirementPlan", "title", RetirementStore.PlanFields) { Source = "app" };

	public static readonly RecordEntity RetirementLine = new("retirementLine", "plan", RetirementStore.LineFields) { Source = "app" };

	public static readonly RecordEntity Product = new("product", "title", ProductStore.ProductFields) { Source = "app" };

	public static readonly RecordEntity ProductOffer = new("productOffer", "product", ProductStore.OfferFields) { Source = "app" };

	public static readonly RecordEntity ShoppingList = new("shoppingList", "title", ShoppingListStore.ListFields) { Source = "app" };

	public static readonly RecordEntity ShoppingItem = new("shoppingItem", "list", ShoppingListStore.ItemFields) { Source = "app" };

	/// <summary>
	/// The source written on every record this entity creates.
	/// </summary>
	public string Source { get; init; } = "nodatrail";

	/// <summary>
	/// The family doubles as the entity name.
	/// </summary>
	public string Name => _family;

	/// <summary>
	/// Keeps the passed array as it is, in order, with no removal of duplicates.
	/// </summary>
	public IReadOnlyCollection<string> Fields { get; } = fields;

	/// <summary>
	/// The record's path: "app/{family}/{key}".
	/// </summary>
	public static string AppPath(string family, string key) =>
		"app/" + family + "/" + key;

	/// <summary>
	/// Looks the record up in the database and, failing that, among the
	/// rows added but not yet saved.
	/// </summary>
	public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel) =>
		await db.Records.FirstOrDefaultAsync(r => r.Uid == System.Guid.Parse(key) && r.Family == _family, cancel)
			?? db.Records.Local.FirstOrDefault(r => r.Uid == System.Guid.Parse(key) && r.Family == _family);

	/// <summary>
	/// Needs an exact ordinal match: Budget approves a set holding "period" and refuses a set
	/// holding only "title".
	/// </summary>
	public bool Creates(IEnumerable<string> fields) =>
		fields.Contains(_creates);

	public Task<object> CreateAsync(TrailDb db, string key, IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
	{
		// The skeleton is built before the incoming values, so any default below is overwritten by
		// a value sent for the same path.
		JsonObject json = new();
		if (_family == "budget")
			json["lines"] = new JsonArray();
		if (_family == "trip")
			foreach (string list in TripLines.Lists)
				json[list] = new JsonArray();
		// For Area this gives note {image, priority, archived} all null; f[5..] strips the
		// five-character "note." prefix.
		if (Fields.Any(f => f.StartsWith("note.", System.StringComparison.Ordinal)))
		{
			JsonObject note = new();
			foreach (string sub in Fields.Where(f => f.StartsWith("note.", System.StringComparison.Ordinal)).Select(f => f[5..]))
				note[sub] = (sub is "goalTitles" or "tags") ? new JsonArray() : null;
			json["note"] = note;
			// The top-level archived starts false, but ParaCommon also syncs "archived", so a sent
			// value replaces it.
			json["archived"] = false;
		}
		// Each value passes through Value first, so budget closedThrough is clamped here as well
		// as in SetAsync.
		foreach ((string field, JsonElement value) in values)
			Put(json, field, Value(field, value));
		// Guid.Parse throws on a key that is not a GUID, before any row is added.
		RecordRow row = new()
		{
			Uid = System.Guid.Parse(key),
			Source = Source,
			Family = _family,
			Path = AppPath(_family, key),
			Json = json.ToJsonString(),
		};
		// Only tracked; the row stays unsaved until the caller saves, and FindAsync can still find
		// it through Local.
		db.Records.Add(row);
		return Task.FromResult<object>(row);
	}

	/// <summary>
	/// Returns the member at the dotted path, or SyncEntities.Json&lt;string&gt;(null) when any
	/// step is missing.
	/// </summary>
	public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
	{
		using JsonDocument document = JsonDocument.Parse(((RecordRow)row).Json);
		// Clone is needed because the element belongs to a document that is disposed when the
		// method returns.
		return Task.FromResult(Find(document.RootElement, field)?.Clone() ?? SyncEntities.Json<string>(null));
	}

	public Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
	{
		RecordRow record = (RecordRow)row;
		// A stored literal null parses to a null node, and the method then starts from an empty
		// object.
		JsonObject json = JsonNode.Parse(record.Json)?.AsObject() ?? [];
		Put(json, field, Value(field, value));
		// The whole blob is serialized again even when only one nested member changed.
		record.Json = json.ToJsonString();
		return Task.CompletedTask;
	}

	/// <summary>
	/// One member of the blob at the dotted path; null when any
	/// step of it does not exist.
	/// </summary>
	static JsonElement? Find(JsonElement record, string field)
	{
		// With {"note":{"status":"open"}}, the path "note.status" yields "open"; with
		// {"note":null}, the second step meets a non-object and the result is null.
		JsonElement element = record;
		foreach (string member in field.Split('.'))
		{
			if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(member, out JsonElement value))
				return null;
			element = value;
		}
		return element;
	}

	/// <summary>
	/// Sets the member at the dotted path, creating a missing object on
	/// the way.
	/// </summary>
	static void Put(JsonObject record, string field, JsonNode? value)
	{
		// A path without dots gives one member, so the loop is skipped and the value is set on the
		// record itself.
		string[] members = field.Split('.');
		JsonObject level = record;
		foreach (string member in members[..^1])
		{
			// Any intermediate member that is missing, null or not an object is replaced by an
			// empty object, and its old value is lost.
			if (level[member] is not JsonObject nested)
				level[member] = nested = [];
			level = nested;
		}
		// Setting the last member to a null node stores JSON null rather than deleting the member.
		level[members[^1]] = value;
	}

	/// <summary>
	/// Only marks the row as deleted in the context; the deletion takes effect when the caller
	/// saves.
	/// </summary>
	public void Remove(TrailDb db, object row) =>
		db.Records.Remove((RecordRow)row);

	JsonNode Value(string field, JsonElement value)
	{
		// Budget closedThrough is clamped to the range 0 to 12: 15 becomes 12, -3 becomes 0, and
		// null or a string becomes 0.
		if (_family == "budget" && field == "closedThrough")
			return value.ValueKind switch
			{
				JsonValueKind.Number => System.Math.Clamp(value.GetInt32(), 0, 12),
				_ => 0,
			};
		// A copy is made from the raw text; a JSON null parses to a null node, so the member is
		// stored as null despite the null-forgiving operator.
		return JsonNode.Parse(value.GetRawText())!;
	}
}
