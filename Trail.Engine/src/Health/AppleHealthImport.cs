using System;
using System.Collections.Generic;
using System.Linq;

namespace Trail.Engine.Health;

/// <summary>Turns Health samples into readings: each blood pressure with the closest pulse, each round of
/// body measurements as one reading, and each glucose test on its own. Newest first.</summary>
public static class AppleHealth
{
    /// <summary>Reads taken this close together, from one source, are one session.</summary>
    public static readonly TimeSpan Together = TimeSpan.FromMinutes(1);

    /// <summary>Health reports blood glucose in mg/dL; this is the factor to mmol/L.</summary>
    public const decimal GlucoseMgPerMmol = 18.016m;

    /// <summary>
    /// For example, 100 mg/dL gives 5.5506, which rounds to 5.6 mmol/L.
    /// </summary>
    public static decimal GlucoseFromMgDl(decimal mgDl) => decimal.Round(mgDl / GlucoseMgPerMmol, 1, MidpointRounding.AwayFromZero);

    /// <summary>Health's date strings, read the same way as every other reading's.</summary>
    static DateTimeOffset Moment(string at) => Readings.Moment(at);

    /// <summary>Each blood pressure sample with the heart rate closest to it (same source, within
    /// <see cref="Together"/>), each round of weight, body fat and BMI as one reading, and each glucose
    /// test with its meal time. Newest first.</summary>
    public static IReadOnlyList<AppleHealthReading> ToReadings(IEnumerable<AppleHealthSample> samples, Guid person)
    {
        // Materialised once because the samples are walked several times.
        var all = samples.ToList();
        var readings = new List<AppleHealthReading>();

        // Heart rate, looked up for the pulse of each blood pressure reading.
        var heartRates = all.Where(s => s.Kind == AppleHealthKind.HeartRate).ToList();

        // Blood pressure: one reading per sample.
        foreach (var bp in all.Where(v => v.Kind == AppleHealthKind.BloodPressure))
        {
            var at = Moment(bp.At);
            // Picks the pulse nearest in either direction, from the same source and within
            // Together; ties keep the earlier sample in heartRates' order, and with none in range the
            // pulse stays null.
            var pulse = heartRates.Where(h => h.Source == bp.Source && (Moment(h.At) - at).Duration() <= Together)
                .OrderBy(h => (Moment(h.At) - at).Duration()).FirstOrDefault();
            readings.Add(new AppleHealthReading(bp.Uuid, new Reading(Guid.Empty, person, bp.At,
                Math.Round(bp.Value), Math.Round(bp.Second.Value), pulse is not null ? Math.Round(pulse.Value) : null,
                false, false, null, null, null, null, null, null, null, null,
                "", "", "", "", "health", bp.SourceName)));
        }

        // Weight, body fat and BMI taken together from one source are one reading, one value per kind.
        var claimed = new HashSet<AppleHealthSample>();
        // Ordering by time then kind makes each group start from its earliest sample.
        var bodies = all.Where(s => s.Kind is AppleHealthKind.Weight or AppleHealthKind.BodyFat or AppleHealthKind.Bmi)
            .OrderBy(s => Moment(s.At)).ThenBy(s => s.Kind).ToList();
        foreach (var first in bodies)
        {
            // Samples already claimed by an earlier group start no reading of their own.
            if (claimed.Contains(first)) continue;
            var at = Moment(first.At);
            // The window is measured from first and does not chain, so samples 50 and 100 seconds
            // after first split across two readings. Only the first sample of each kind is
            // claimed; a second weight in the window stays free and later starts its own reading.
            var group = bodies.Where(s => !claimed.Contains(s) && s.Source == first.Source && (Moment(s.At) - at).Duration() <= Together)
                .GroupBy(s => s.Kind).Select(g => g.First()).ToList();
            foreach (var s in group) claimed.Add(s);
            decimal? Take(AppleHealthKind kind) => group.FirstOrDefault(s => s.Kind == kind)?.Value;
            // The reading takes the weight's Uuid and time when there is one, so it keeps one
            // identity whatever joins it; otherwise it takes the earliest sample.
            var anchor = group.FirstOrDefault(s => s.Kind == AppleHealthKind.Weight) ?? first;
            readings.Add(new AppleHealthReading(anchor.Uuid, new Reading(Guid.Empty, person, anchor.At,
                null, null, null, false, false,
                Take(AppleHealthKind.Weight) is { } w ? decimal.Round(w, 2) : null,
                Take(AppleHealthKind.BodyFat) is { } f ? decimal.Round(f, 1) : null,
                null, null, null,
                Take(AppleHealthKind.Bmi) is { } b ? decimal.Round(b, 1) : null,
                null, null, "", "", "", "", "health", anchor.SourceName)));
        }

        // Glucose: each test on its own, with its meal time where it is a known one.
        foreach (var g in all.Where(v => v.Kind == AppleHealthKind.Glucose))
            readings.Add(new AppleHealthReading(g.Uuid, new Reading(Guid.Empty, person, g.At,
                null, null, null, false, false, null, null, null, null, null, null, null,
                GlucoseFromMgDl(g.Value),
                Readings.GlucoseTimes.Contains(g.MealTime) ? g.MealTime : "",
                "", "", "", "health", g.SourceName)));

        // Sorted newest first across all kinds together.
        return new System.Collections.ObjectModel.ReadOnlyCollection<AppleHealthReading>([.. readings.OrderByDescending(r => Moment(r.Reading.At))]);
    }

    /// <summary>Heart rate and body on one day are one reading: the held reading's gaps are filled from
    /// the read one; null when nothing changes.</summary>
    public static Reading Fill(Reading held, Reading read)
    {
        // Held values always win; read only fills what held lacks.
        var r = held with
        {
            Pulse = held.Pulse ?? read.Pulse,
            Weight = held.Weight ?? read.Weight, BodyFat = held.BodyFat ?? read.BodyFat, Bmi = held.Bmi ?? read.Bmi,
            GlucoseWhen = held.GlucoseWhen.Length > 0 ? held.GlucoseWhen : read.GlucoseWhen,
        };
        // Record equality compares every member, so an unchanged copy counts as equal to held.
        return r == held ? null : r;
    }

    /// <summary>The 1st of January of the year today falls in.</summary>
    public static string DefaultStart(string today) => today[..4] + "-01-01";
}
