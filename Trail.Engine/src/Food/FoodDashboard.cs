using System.Globalization;

namespace Trail.Engine.Food
{
	/// <summary>One column of the eating chart: a single day, or the whole week
	/// from From to To when IsWeek is set.</summary>
	public sealed record ActivityBucket(string From, string To, bool IsWeek, IReadOnlyList<Outing> Outings)
	{
		public int Count => Outings.Count;
	}

	/// <summary>What the eating and plan dashboards need: the chart columns by
	/// week or by day, the statistics, and the part of the day a plan card
	/// groups by.</summary>
	public static class FoodDashboard
	{
		/// <summary>The ranges the dashboards offer, in weeks. Up to four weeks
		/// is shown by day, beyond that by week.</summary>
		public static readonly IReadOnlyList<int> Ranges = new[] { 1, 2, 4, 8, 12 };

		public static bool ByWeek(int weeks) => weeks > 4;

		/// <summary>One column per day up to four weeks, otherwise one per week,
		/// each starting on a Monday and ending with today's week.</summary>
		public static IReadOnlyList<ActivityBucket> Activity(IReadOnlyDictionary<string, EatingRecord> eating, DateOnly today, int weeks)
		{
			var outings = eating.Values.SelectMany(r => r.Outings).ToList();

			IReadOnlyList<Outing> In(DateOnly from, DateOnly to)
			{
				// Outing dates compare as strings against Format's yyyy-MM-dd, so both ends are
				// inclusive only for dates stored in that same form.
				var hits = outings.Where(o => string.CompareOrdinal(o.Date, Format(from)) >= 0 && string.CompareOrdinal(o.Date, Format(to)) <= 0);
				return hits.OrderBy(o => o.Date, StringComparer.Ordinal).ThenBy(o => o.Time, StringComparer.Ordinal).ToList();
			}

			// Day columns run oldest first and end with today: one week gives the seven days today
			// minus six through today.
			if (!ByWeek(weeks))
				return Enumerable.Range(0, weeks * 7).Reverse()
					.Select(back => today.AddDays(-back))
					.Select(day => new ActivityBucket(Format(day), Format(day), false, In(day, day)))
					.ToList();

			// Week columns start on Mondays and the last is the week containing today; with eight
			// weeks the first starts seven weeks before this Monday.
			var monday = FoodPlan.Monday(FoodPlan.WeekOf(today))!.Value;
			return Enumerable.Range(0, weeks).Reverse()
				.Select(back => monday.AddDays(-7 * back))
				.Select(start => new ActivityBucket(Format(start), Format(start.AddDays(6)), true, In(start, start.AddDays(6))))
				.ToList();
		}

		/// <summary>The meal eaten most often; a tie goes to the one eaten
		/// last.</summary>
		public static (string Title, int Count)? MostEaten(IReadOnlyDictionary<string, EatingRecord> eating) =>
			eating.Count == 0 ? null : eating.OrderByDescending(e => e.Value.Count).ThenByDescending(e => e.Value.LastEaten, StringComparer.Ordinal).Select(e => (e.Key, e.Value.Count)).First();

		/// <summary>
		/// Counts distinct meal titles across all columns, ignoring case; outings without a title
		/// are skipped.
		/// </summary>
		public static int EatenRecently(IReadOnlyList<ActivityBucket> buckets) =>
			buckets.SelectMany(b => b.Outings).Select(o => o.Entry.MealTitle).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Count();

		/// <summary>The newest meals, six unless told otherwise.</summary>
		public static IReadOnlyList<Meal> Newest(FoodBoard board, int count = 6) =>
			board.Meals.OrderByDescending(m => m.Created ?? "", StringComparer.Ordinal).ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase).Take(count).ToList();

		/// <summary>Morning before eleven, day until five, evening after.</summary>
		public static DayPart PartOf(TimeOnly time) =>
			time.Hour < 11 ? DayPart.Morning : time.Hour < 17 ? DayPart.Day : DayPart.Evening;

		internal static string Format(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}
}
