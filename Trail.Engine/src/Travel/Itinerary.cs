using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Trail.Engine.Travel;

/// the chronological flow of a trip: stops as clock stamped lines (prefixed with their
/// excursion when they belong to one), legs (departure and arrival as separate rows) and nights,
/// each under its day. Rows that cannot be placed on a day trail in an undated section
public static class Itinerary
{
	/// <summary>
	/// builds one itinerary day per flow day, in flow order, plus a trailing undated day (all
	/// header fields null) only when some row could not be placed
	/// </summary>
	public static IReadOnlyList<ItineraryDay> Build(Trip trip)
	{
		var flow = TripItinerary.Build(trip);

		var days = flow.Days
			.Select(day => (key: day.Id, day, lines: day.Entries.Select(Line).ToList()))
			.ToList();

		// transport legs that have no departure row on any day are collected for the undated section
		var undated = new List<ItineraryLine>();
		// a leg counts as placed only by its departure row; legs with just an arrival row still go
		// to the undated section
		var placedLegs = flow.Days.SelectMany(d => d.Entries)
			.Where(e => e.Kind == ItineraryEntryKind.LegDeparture)
			.Select(e => e.Source.Index)
			.ToHashSet();
		undated.AddRange(flow.Transport
			.Where(e => !placedLegs.Contains(e.Source.Index))
			.Select(Line));

		// a night goes under its check in day; one whose day cannot be found goes to the undated section
		foreach (var entry in flow.Nights)
		{
			var night = entry.Night;
			var key = RelativeDays.DayKey(new RelativeEndpoint(night.CheckInDay, night.CheckIn), trip.Departure);
			// days are matched on their key, so a night whose check in day has no flow day falls
			// through to the undated section
			var index = key is null ? -1 : days.FindIndex(d => d.key.Key == key);
			// nights are appended after the day's own entries, so they always close the day's rows
			if (index >= 0) days[index].lines.Add(Line(entry));
			else undated.Add(Line(entry));
		}

		var result = days
			.Select(d => new ItineraryDay(d.day.Number, d.day.Date, d.day.Title, d.day.Note, d.lines))
			.ToList();

		if (undated.Count > 0)
			result.Add(new ItineraryDay(null, null, null, null, undated));
		return result;
	}

	private static ItineraryLine Line(ItineraryEntry entry) =>
		entry.Kind switch
		{
			ItineraryEntryKind.Stop => StopLine(entry),
			ItineraryEntryKind.Night => NightLine(entry),
			_ => LegLine(entry)
		};

	/// a stop row: clock stamped when it has one, its place plus the excursion title when it
	/// belongs to an excursion
	private static ItineraryLine StopLine(ItineraryEntry entry)
	{
		var stop = entry.Stop;
		var kind = stop.ExcursionTitle is not null ? ItineraryLineKind.Sight : ItineraryLineKind.Stop;

		var text = stop.ExcursionTitle is not null
			? string.IsNullOrWhiteSpace(stop.PlaceTitle) ? stop.ExcursionTitle : $"{stop.ExcursionTitle} ({stop.PlaceTitle})"
			: stop.PlaceTitle ?? "";

		// excursion stops become Sight rows with text like "Old Town Walk (Museum)", or the bare
		// excursion title when the place is blank
		return new ItineraryLine(Time(entry.Clock), kind, text, stop.Note)
		{
			Optional = entry.Untaken,
			Source = entry.Source
		};
	}

	/// a leg row, departure or arrival: the carrier (or the route when the legs chain), the
	/// time, chain details from the service block, and mode, via, vehicle and reference
	private static ItineraryLine LegLine(ItineraryEntry entry)
	{
		var leg = entry.Leg;
		var kind = entry.Kind == ItineraryEntryKind.LegArrival
			? ItineraryLineKind.ArrivalLeg
			: ItineraryLineKind.Leg;

		var carrier = entry.Route.Count > 0 ? string.Join(" → ", entry.Route) : leg.Carrier ?? "";
		// service text is appended only for chained legs; a lone leg shows just its carrier
		var text = string.IsNullOrEmpty(entry.Service?.Text) || entry.Route.Count == 0
			? carrier
			: $"{carrier}, {entry.Service!.Text}";

		// blank parts are dropped, so a leg with only a mode and a reference reads "Train ·
		// ABC123"
		var detail = string.Join(" · ",
			new[]
			{
				leg.Mode,
				entry.Via.Count > 0 ? string.Join(", ", entry.Via) : null,
				leg.VehicleTitle,
				leg.Reference
			}.Where(s => !string.IsNullOrWhiteSpace(s)));

		return new ItineraryLine(Time(entry.Clock), kind, text, detail)
		{
			Optional = entry.Untaken,
			Source = entry.Source
		};
	}

	/// a night row: what the night is for plus the calendar date where it ends, the row reading
	/// as a date range. The date is taken from the check out value; when that is not a date the
	/// relative check out day number is used instead
	private static ItineraryLine NightLine(ItineraryEntry entry)
	{
		var night = entry.Night;
		var until = DatePart(night.CheckOut);

		return new ItineraryLine(null, ItineraryLineKind.Night, night.AccommodationTitle ?? "", null)
		{
			Optional = entry.Untaken,
			Source = entry.Source,
			UntilDate = until,
			UntilDay = until is null ? night.CheckOutDay : null
		};
	}

	/// clock face text for a parsed clock value: the "from – to" span, reduced to the single face
	/// that is set when one is blank, plus " +n" when the row lasts into a later day
	private static string? Time(ClockSpan? clock)
	{
		if (clock is null) return null;
		// "08:00" and "10:30" give "08:00–10:30"; with only To set the result is "10:30", and with
		// both blank it is null
		var span = clock.From is null ? clock.To : clock.To is null ? clock.From : $"{clock.From}–{clock.To}";
		// NextDays 1 gives "08:00–10:30 +1"; zero is still printed as "+0"
		return clock.NextDays is { } n ? $"{span} +{n}" : span;
	}

	/// the leading "yyyy-MM-dd" of a date or a check out instant, or null when the value is not one
	public static string? DatePart(string? value) =>
		value is not null
		&& value.Length >= 10
		&& DateOnly.TryParseExact(value[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
			? value[..10]
			: null;
}
