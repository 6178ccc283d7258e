using System.Globalization;

namespace Trail.Engine.Health;

public static class DoctorReport
{
	static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

	/// <summary> The <c>--days</c> default: four weeks back, the span a clinician usually reads. </summary>
	public const int DefaultDays = 28;

	/// <summary>
	/// Where a visit's report starts when <c>--from</c> is not given. The report has to restate what the
	/// previous doctor was told, or the patient shows up with nothing to read up on beforehand: so it
	/// covers the span between the last recorded <c>doctor</c> visit and up to and including its day. The
	/// visit itself is part of both readings, hence the day after (not necessarily the next day: a report
	/// can be a week or a fortnight apart). No earlier visit on this person's log means the last four
	/// weeks up to it.
	/// </summary>
	public static string DefaultFrom(IEnumerable<Visit> visits, string day)
	{
		// Only visits strictly before the report day count, so a visit logged for the report's own
		// day is never its own starting point. Ordinal comparison works because days are
		// "yyyy-MM-dd", where text order is date order.
		string? previous = visits
			.Where(v => string.CompareOrdinal(v.Day, day) < 0)
			.Select(v => v.Day)
			.Order(StringComparer.Ordinal)
			.LastOrDefault();
		// Throws FormatException when the chosen day is not exactly "yyyy-MM-dd".
		DateOnly anchor = DateOnly.ParseExact(previous ?? day, "yyyy-MM-dd", Invariant);
		// With a previous visit on 2024-03-04 the report starts 2024-03-05. With none and a report
		// day of 2024-03-29 it starts 28 days earlier, on 2024-03-01.
		return (previous is null ? anchor.AddDays(-DefaultDays) : anchor.AddDays(1)).ToString("yyyy-MM-dd", Invariant);
	}

	/// <summary>
	/// Nulls are dropped before averaging, and with no values left the result is null rather than
	/// zero. Rounds to whole units with halves going up, so 120.5 becomes 121.
	/// </summary>
	static decimal? Average(IEnumerable<decimal?> values)
	{
		List<decimal> t = values.OfType<decimal>().ToList();
		return t.Count == 0 ? null : decimal.Round(t.Average(), 0, MidpointRounding.AwayFromZero);
	}

	/// <summary> Everything one report asks of the logs, already reduced: see <see cref="DoctorReportData"/>. </summary>
	public static DoctorReportData Make(HealthPerson person, IEnumerable<Reading> readings,
		IEnumerable<Medication> plan, IEnumerable<Dose> doses, string from, string through, string now)
	{
		IReadOnlyList<Reading> inRange = Readings.Between(readings, from, through);

		// Blood pressure, kept apart from the scale: a "reading" with nothing but a weight is the same
		// visit touching the scales, not the same sitting with the cuff.
		List<Reading> pressures = inRange.Where(r => r.IsBloodPressure).OrderBy(r => r.Moment).ToList();
		// Days come out in the order of their first reading, which is chronological because
		// pressures is already sorted by moment.
		List<PressureDay> pressureDays = pressures.GroupBy(r => r.Day).Select(g =>
		{
			// Morning and the rest of the day are averaged apart. A day with only morning readings
			// leaves the rest averages null.
			List<Reading> morning = g.Where(Readings.IsMorning).ToList(), rest = g.Where(r => !Readings.IsMorning(r)).ToList();
			return new PressureDay(g.Key,
				Average(morning.Select(r => r.Systolic)), Average(morning.Select(r => r.Diastolic)),
				Average(rest.Select(r => r.Systolic)), Average(rest.Select(r => r.Diastolic)),
				Average(g.Select(r => r.Pulse)), g.Count());
		}).ToList();

		// Sorted by moment, so the last entry is the latest body reading, which is what the report
		// shows as current.
		List<Reading> bodyReadings = inRange.Where(r => r.IsBody).OrderBy(r => r.Moment).ToList();
		List<Reading> glucoses = inRange.Where(r => r.IsGlucose).ToList();
		// Null when there is no glucose reading at all. Readings with an empty GlucoseWhen count
		// toward the overall average, minimum and maximum but get no per-timing average.
		GlucoseSummary? glucose = glucoses.Count == 0 ? null : new GlucoseSummary(glucoses.Count,
			decimal.Round(glucoses.Average(r => r.Glucose!.Value), 1, MidpointRounding.AwayFromZero),
			glucoses.Min(r => r.Glucose!.Value), glucoses.Max(r => r.Glucose!.Value),
			glucoses.Where(r => r.GlucoseWhen.Length > 0).GroupBy(r => r.GlucoseWhen)
				.ToDictionary(g => g.Key, g => decimal.Round(g.Average(r => r.Glucose!.Value), 1, MidpointRounding.AwayFromZero)));

		List<Medication> medications = plan.ToList();
		List<Medication> active = medications.Where(m => Medications.IsCurrent(m, through)).ToList();
		// A medication with an empty From or Until date never counts as started or stopped within
		// the range.
		List<Medication> started = medications.Where(m => InRange(m.From)).ToList();
		List<Medication> quit = medications.Where(m => InRange(m.Until)).ToList();

		// How often the scheduled doses were answered, for the plans the log has an account of.
		List<Dose> answers = doses.Where(d => d.Due.Length > 0 && d.Status.Length > 0).ToList();
		List<Adherence> adherence = [];
		// As-needed medications have no schedule to miss, so they are left out of adherence.
		foreach (Medication m in medications.Where(m => !m.AsNeeded))
		{
			int due = 0, taken = 0, skipped = 0;
			for (DateOnly day = DateOnly.ParseExact(from, "yyyy-MM-dd", Invariant);
				day <= DateOnly.ParseExact(through, "yyyy-MM-dd", Invariant);
				day = day.AddDays(1))
			{
				string key = day.ToString("yyyy-MM-dd", Invariant);
				if (!Medications.IsDueOn(m, key)) continue;
				foreach (string time in m.Times)
				{
					string dueStamp = Medications.Due(key, time);
					// Ordinal comparison against now assumes both values share the same timestamp
					// layout.
					if (string.CompareOrdinal(dueStamp, now) > 0) continue; // not due yet: can't have been missed
					due++;
					// A due dose with no answer counts as neither taken nor skipped, so it is
					// missed: due minus taken minus skipped.
					Dose? answer = answers.FirstOrDefault(d => d.Medication == m.Id && d.Due == dueStamp);
					if (answer?.IsTaken == true) taken++;
					else if (answer?.IsSkipped == true) skipped++;
				}
			}
			// A plan with nothing due in the range gets no adherence row at all, rather than a row
			// showing 0 of 0.
			if (due > 0) adherence.Add(new Adherence(m, due, taken, skipped));
		}

		Reading? last = bodyReadings.LastOrDefault();
		return new DoctorReportData(
			from, through,
			Readings.Pressure(pressures, person), pressureDays, pressures,
			Readings.Change(bodyReadings, r => r.Weight), bodyReadings, last, glucose,
			active, started, quit, adherence);

		bool InRange(string day) => day.Length > 0
			&& string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, through) <= 0;
	}
}
