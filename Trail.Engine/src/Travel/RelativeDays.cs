using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Trail.Engine.Ledger;
using Trail.Engine.Text;

namespace Trail.Engine.Travel {
	/// <summary>One end of a span: a day number, or an instant in time.</summary>
	public readonly record struct RelativeEndpoint(int? Day, string Value);

	/// <summary>
	/// Day numbers — "Day 1", "+2" — counted from a trip's start. Day 1 is the start
	/// date. Offsets between endpoints stay signed.
	/// </summary>
	public static partial class RelativeDays {
		/// <summary>
		/// Only the start of the trimmed value is matched, so a single-digit hour such as 9:05 is
		/// accepted and later text is ignored.
		/// </summary>
		[GeneratedRegex("^([0-9]{1,2}):([0-9]{2})")] private static partial Regex BareClock();
		/// <summary>
		/// Tried only when no bare clock leads the value; it takes the two-digit time after the T
		/// and drops any seconds or zone.
		/// </summary>
		[GeneratedRegex("T([0-9]{2}:[0-9]{2})")] private static partial Regex ClockInDateTime();

		/// <summary>
		/// The 24-hour <c>HH:MM</c> face of an origin/destination time, whether it was written
		/// bare (<c>17:00</c>) or as a full ISO wall start (<c>2026-01-26T17:00</c>); null
		/// when it carries no clock time at all. The zone and the date are left off.
		/// </summary>
		public static string? ClockTime(string? value) {
			if (string.IsNullOrEmpty(value)) return null;
			var bare = BareClock().Match(JsText.Trim(value));
			// The hour is padded to two digits, so 9:05 becomes 09:05.
			if (bare.Success) return bare.Groups[1].Value.PadLeft(2, '0') + ":" + bare.Groups[2].Value;
			var stamp = ClockInDateTime().Match(value);
			return stamp.Success ? stamp.Groups[1].Value : null;
		}

		/// <summary>The <c>yyyy-MM-dd</c> part of a date or dateTime value; the string itself when it is no date.</summary>
		internal static string DatePrefix(string value) => value.Length > 10 ? value[..10] : value;

		/// <summary>
		/// A null value is read as an empty string so that it goes through the same date parse.
		/// </summary>
		private static DateOnly? Parse(string? value) => IsoDays.ParseTitle(DatePrefix(value ?? ""));

		/// <summary>The calendar date of one numbered day of the trip; null without a start date to count from.</summary>
		public static string? DateOfDay(string? departure, int day) {
			if (Parse(departure) is not { } start) return null;
			// Day 1 is the start date itself, so day 3 from 2026-01-26 is 2026-01-28; day 0 and
			// negative days fall before the start.
			return IsoDays.Add(start, day - 1) is { } date ? IsoDays.Format(date) : null;
		}

		/// <summary>The day number a date falls on; null without a starting date.</summary>
		public static int? DayOfDate(string? departure, string? date) {
			if (Parse(departure) is not { } start || Parse(date) is not { } day) return null;
			// One is added because the start date is day 1: the same date gives 1, and the next
			// date gives 2.
			return IsoDays.DaysBetween(start, day) + 1;
		}

		/// <summary>
		/// The calendar date an endpoint falls on, whatever form it was written in: a
		/// dated value, or a day number read against the start date. Null for an
		/// endpoint no date can be named for at all.
		/// </summary>
		public static string? EndpointDate(RelativeEndpoint point, string? departure) {
			if (point.Day is { } day) return DateOfDay(departure, day);
			// A dated value is cut to its date part without parsing, so a value that is not a date
			// passes through unchanged.
			if (!string.IsNullOrEmpty(point.Value)) return DatePrefix(point.Value);
			return null;
		}

		/// <summary>
		/// An endpoint's way of falling on a day, for keying day buckets: the same date for a
		/// day number as for the date it resolves to, so both forms of one day stay one column.
		/// </summary>
		public static string? DayKey(RelativeEndpoint point, string? departure) {
			if (EndpointDate(point, departure) is { Length: > 0 } date) return date;
			// With no start date, a day number keys as #3 so it still sorts into its own bucket
			// apart from dated ones.
			return point.Day is { } day ? $"#{day}" : null;
		}

		/// <summary>
		/// How many whole days later the second endpoint falls than the first. Endpoints
		/// that each name a date compare as dates; otherwise the day numbers compare.
		/// </summary>
		public static int? DayOffset(RelativeEndpoint from, RelativeEndpoint to, string? departure) {
			var fromDate = EndpointDate(from, departure);
			var toDate = EndpointDate(to, departure);
			// When both ends have dates, the day numbers are ignored even when both are present.
			if (!string.IsNullOrEmpty(fromDate) && !string.IsNullOrEmpty(toDate))
				return IsoDays.ParseTitle(fromDate) is { } a && IsoDays.ParseTitle(toDate) is { } b
					? IsoDays.DaysBetween(a, b) : null;
			// The offset keeps its sign, so day 5 to day 2 gives -3.
			return from.Day is { } a1 && to.Day is { } b1 ? b1 - a1 : null;
		}

		/// <summary>A trip's span in days: through the <c>Return</c> day, else the farthest numbered day.</summary>
		public static int? TripDayCount(string? departure, string? @return, IEnumerable<int?> days) {
			// A return date on or before the day before departure gives 0 or less and is ignored
			// in favour of the numbered days.
			if (DayOfDate(departure, @return) is { } back && back > 0) return back;
			var numbered = days.Where(day => day != null).Select(day => day!.Value).ToList();
			// Null when there is neither a usable return date nor any numbered day.
			return numbered.Count > 0 ? numbered.Max() : null;
		}

		/// <summary>
		/// The distinct dates a span's begin and end fall on, in the order written.
		/// The time of day is dropped.
		/// </summary>
		public static IReadOnlyList<string> SpannedDates(string? from, string? to) {
			// When both ends fall on the same date, only one entry is returned; null or empty ends
			// are skipped, so the list may be empty.
			var dates = new List<string>();
			dates.AddRange(new[] { from, to }
				.Where(value => !string.IsNullOrEmpty(value))
				.Select(value => DatePrefix(value!))
				.Distinct(StringComparer.Ordinal));
			return dates;
		}
	}
}
