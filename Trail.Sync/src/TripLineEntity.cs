using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace Trail.Sync;

// One trip line record of apertrail — the stops of the itinerary (the
// "stops" list), the accommodations (its "nights" list) or the transports
// ("transport" list) inside the trip record. Each line syncs under the uid it
// carries, whole and per field.
internal sealed class TripLineEntity(string name, string list, params string[] fields) : ISyncEntity
{
	private static readonly string[] Money =
		["cost", "currency", "costUnit", "persons", "variants", "optional", "chosen"];

	public static readonly TripLineEntity Stop = new("tripStop", "stops",
		[.. new[] {
			"day", "placeTitle", "from", "to", "note", "rating", "motifName",
			"excursionTitle", "alert",
		}, .. Money]);

	public static readonly TripLineEntity Night = new("tripNight", "nights",
		[.. new[] { "accommodationTitle", "checkInDay", "checkOutDay", "checkIn", "checkOut" }, .. Money]);

	public static readonly TripLineEntity Leg = new("tripLeg", "transport",
		[.. new[] {
			"day", "toDay", "direction", "mode", "carrier", "number", "from", "to",
			"reference", "origin", "destination", "vehicleTitle", "segments", "alert",
		}, .. Money]);

	// the line inside its trip
	private sealed record LineRef(RecordRow Trip, Guid Uid)
	{
		public RecordRow Trip { get; set; } = Trip;
	}

	public string Name { get; } = name;

	public IReadOnlyCollection<string> Fields { get; } = ["trip", "position", .. fields];

	// the trip records the lines live in — the stored ones plus those tracked
	// locally and not yet saved
	private static async Task<List<RecordRow>> TripsAsync(TrailDb db, CancellationToken cancel)
	{
		var stored = await db.Records.Where(r => r.Source == "apertrail" && r.Family == "trip").ToListAsync(cancel);
		return [.. stored, .. db.Records.Local.Where(r => r.Source == "apertrail" && r.Family == "trip" && !stored.Contains(r))];
	}

	private JsonObject? Line(RecordRow trip, Guid uid)
	{
		var lines = JsonNode.Parse(trip.Json)?[list] as JsonArray;
		return lines?.OfType<JsonObject>().FirstOrDefault(l => l["uid"]?.GetValue<string>() == uid.ToString());
	}

	public async Task<object?> FindAsync(TrailDb db, string key, CancellationToken cancel)
	{
		var uid = Guid.Parse(key);
		foreach (var trip in await TripsAsync(db, cancel))
			if (TripLines.Of(trip.Json, list).Any(line => line.Uid == uid))
				return new LineRef(trip, uid);

		return null;
	}

	// the line insertion comes through its trip field: the uid of the trip it
	// belongs to
	public bool Creates(IEnumerable<string> fields) => fields.Contains("trip");

	public async Task<object?> CreateAsync(TrailDb db, string key,
		IReadOnlyDictionary<string, JsonElement> values, CancellationToken cancel)
	{
		var tripUid = values["trip"].GetGuid();
		var trip = (await TripsAsync(db, cancel)).FirstOrDefault(r => r.Uid == tripUid);

		var line = new JsonObject { ["uid"] = key };
		foreach (var (field, element) in values.Where(v => v.Key != "trip"))
			line[field] = JsonNode.Parse(element.GetRawText());

		line["position"] ??= double.MaxValue / 2;

		// no trip yet — the ready line is handed back as it is
		if (trip is null)
			return line;

		Write(trip, record => ((JsonArray)(record[list] ??= new JsonArray())).Add(line));
		return new LineRef(trip, Guid.Parse(key));
	}

	public Task<JsonElement> GetAsync(TrailDb db, object row, string field, CancellationToken cancel)
	{
		var line = (LineRef)row;
		if (field == "trip")
			return Task.FromResult(SyncEntities.Json(line.Trip.Uid));

		var node = Line(line.Trip, line.Uid)?[field];
		return Task.FromResult(node is not null
			? JsonSerializer.SerializeToElement(node)
			: SyncEntities.Json<string?>(null));
	}

	// a trip line stopped at a day of another trip moves to that trip — the
	// line gets its place between its new neighbours by its position
	public async Task SetAsync(TrailDb db, object row, string field, JsonElement value, CancellationToken cancel)
	{
		var line = (LineRef)row;
		if (field == "trip")
		{
			var toTripUid = value.GetGuid();
			var toTrip = (await TripsAsync(db, cancel)).FirstOrDefault(r => r.Uid == toTripUid);
			if (toTrip is null || ReferenceEquals(toTrip, line.Trip))
				return;

			JsonObject? moved = null;
			Write(line.Trip, record =>
			{
				var lines = (JsonArray)record[list]!;
				moved = lines.OfType<JsonObject>().First(l => l["uid"]?.GetValue<string>() == line.Uid.ToString());
				lines.Remove(moved);
			});
			Write(toTrip, record => ((JsonArray)(record[list] ??= new JsonArray())).Add(moved!));
			line.Trip = toTrip;
			return;
		}

		Write(line.Trip, record =>
		{
			var lines = (JsonArray)record[list]!;
			var node = lines.OfType<JsonObject>().First(l => l["uid"]?.GetValue<string>() == line.Uid.ToString());
			node[field] = JsonNode.Parse(value.GetRawText());
		});
	}

	public void Remove(TrailDb db, object row)
	{
		if (row is not LineRef line)
			return;

		Write(line.Trip, record =>
		{
			if (record[list] is not JsonArray lines)
				return;

			var node = lines.OfType<JsonObject>().FirstOrDefault(l => l["uid"]?.GetValue<string>() == line.Uid.ToString());
			if (node is not null)
				lines.Remove(node);
		});
	}

	// the trip record: read, changed, ordered, written back
	private static void Write(RecordRow trip, Action<JsonObject> change)
	{
		var record = JsonNode.Parse(trip.Json)?.AsObject() ?? [];
		change(record);
		TripLines.Sort(record);
		trip.Json = record.ToJsonString();
	}
}
