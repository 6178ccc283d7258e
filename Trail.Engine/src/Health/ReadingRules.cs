using System.Globalization;

namespace Trail.Engine.Health;

/// Validation, derivation, and the pressure summary — the part of health logic that
/// is not a read or a write. Small and pure: every claim the feature makes about a
/// number lives here.
public static class Readings
{
    /// The culture the engine writes numbers in. A decimal comma read back as a
    /// period is how a 36.6 becomes a 366.
    public static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// The times of day a glucose reading may be taken at.
    public static readonly string[] GlucoseTimes = ["fasting", "beforeMeal", "afterMeal"];

    /// The plausible range of one value — the number that keeps a typo from
    /// becoming a fact. Wider than any healthy person and narrower than any
    /// mistake, because a cap that guesses wrong about a stranger is worse than
    /// one that misses a typo. A value with no range of its own is always plausible.
    public static (decimal Low, decimal High) Plausible(HealthValue value) => value switch
    {
        HealthValue.Systolic => (50, 300),
        HealthValue.Diastolic => (25, 200),
        HealthValue.Pulse => (20, 250),
        HealthValue.Weight => (20, 350),
        HealthValue.BodyFat => (1, 75),
        HealthValue.SkeletalMuscle => (5, 70),
        HealthValue.VisceralFat => (1, 30),
        HealthValue.RestingMetabolism => (500, 6000),
        HealthValue.Bmi => (10, 80),
        HealthValue.BodyAge => (10, 120),
        HealthValue.Glucose => (0.5m, 40),
        HealthValue.Height => (80, 250),
        _ => (decimal.MinValue, decimal.MaxValue),
    };

    /// True when the number is in plausible range for its value.
    public static bool IsPlausible(HealthValue value, decimal number)
    {
        // Both ends are inclusive, so a systolic of exactly 300 is plausible.
        var (low, high) = Plausible(value);
        return number >= low && number <= high;
    }

    /// The first of the reading's own numbers that is out of its plausible range,
    /// or null when all of them are. A record may hold any subset of the named
    /// values, so each present number is checked on its own terms. A pressure pair
    /// with only one half present is flagged at the missing half, and a pair where
    /// the diastolic is not below the systolic is flagged at the diastolic.
    public static HealthValue? Problem(Reading reading)
    {
        // Range checks run before the pairing checks. A reading with an implausible number and a
        // missing half is reported at the implausible value, taken in the order Values lists them.
        foreach (var (value, number) in Values(reading))
            if (number is { } n && !IsPlausible(value, n)) return value;

        // The two nullness checks differ only when exactly one half of the pressure pair is
        // present. The half that is missing is the one reported.
        if (reading.Systolic is null != reading.Diastolic is null)
            return reading.Systolic is null ? HealthValue.Systolic : HealthValue.Diastolic;

        // Equal halves are flagged too, because the diastolic must be strictly below the systolic.
        // For example, 80/80 returns Diastolic.
        if (reading.Systolic is not null && reading.Diastolic is not null
            && reading.Systolic <= reading.Diastolic)
            return HealthValue.Diastolic;
        return null;
    }

    /// The reading's named numbers next to the value each is plausible within.
    /// One list so a new value is checked the day it is named, not the day
    /// somebody remembers. Nullable because most fields are.
    public static IEnumerable<(HealthValue Value, decimal? Number)> Values(Reading r) =>
    [
        (HealthValue.Systolic, r.Systolic), (HealthValue.Diastolic, r.Diastolic),
        (HealthValue.Pulse, r.Pulse), (HealthValue.Weight, r.Weight),
        (HealthValue.BodyFat, r.BodyFat), (HealthValue.SkeletalMuscle, r.SkeletalMuscle),
        (HealthValue.VisceralFat, r.VisceralFat), (HealthValue.RestingMetabolism, r.RestingMetabolism),
        (HealthValue.Bmi, r.Bmi), (HealthValue.BodyAge, r.BodyAge), (HealthValue.Glucose, r.Glucose),
    ];

    // -- derivation --

    /// The BMI: the device's when it reported one, otherwise weight over the
    /// height squared. Stored as the device set; derived only here, so the common
    /// case carries the device's own rounding.
    public static decimal? Bmi(Reading reading, HealthPerson? person)
    {
        // A device-reported BMI is returned as it is, with no range check and no use of height.
        // Only a missing BMI is derived.
        if (reading.Bmi is { } stored) return stored;
        if (reading.Weight is not { } weight || person?.Height is not { } height
            || height <= 0) return null;
        // Height is taken in centimetres. For example, 70 kg at 175 cm gives 70 / (1.75 × 1.75) =
        // 22.857…, which rounds to 22.9. A zero or negative height was already turned away above,
        // so the division is never by zero.
        var meters = height / 100;
        return Math.Round(weight / (meters * meters), 1, MidpointRounding.AwayFromZero);
    }

    /// Whether the reading is past the person's targets, or 135/85 when the person
    /// sets none. A missing half — a systolic without its diastolic — is not
    /// flagged, because flagging on half a reading is guessing what the device did
    /// not say.
    public static bool OverTarget(Reading reading, HealthPerson? person) =>
        reading.Systolic is { } systolic && reading.Diastolic is { } diastolic
        && (systolic >= (person?.TargetSystolic ?? 135)
            || diastolic >= (person?.TargetDiastolic ?? 85));

    // -- writing and reading the numbers back out of a record --

    /// A number as the record holds it: period decimal, no trailing zeros. Blank
    /// for none — absent, not zero, which is one of the things this feature keeps
    /// knowing apart.
    public static string Write(decimal? number) => number is { } n ? n.ToString("0.###", Invariant) : "";

    /// The number in a record, in the culture it was written in; null when there is
    /// none. The one reading a record's numeric field goes through, so they all
    /// mean the same thing by the same text.
    public static decimal? Read(string text) =>
        decimal.TryParse(text, NumberStyles.Number, Invariant, out var number) ? number : null;

    /// A number typed in the editor. Comma or period — Japanese keyboard and habit
    /// both — read as the decimal separator it is; blank is absent; anything else
    /// is refused rather than stored as 0. `ok` says whether the text was usable.
    public static decimal? Typed(string text, out bool ok)
    {
        ok = true;
        // Every comma becomes a period, so "36,6" reads as 36.6. A grouped number like "1,234.5"
        // turns into "1.234.5" and is refused, so ok is false.
        var trimmed = (text ?? "").Trim().Replace(',', '.');
        // Blank or whitespace-only text is absent and still counts as usable, so ok stays true.
        if (trimmed.Length == 0) return null;
        if (decimal.TryParse(trimmed, NumberStyles.Number, Invariant, out var number))
            return number;
        ok = false;
        return null;
    }

    // -- the moment --

    /// When the reading happened, offset and all: the spelling that keeps the local
    /// time the person took it at AND sorts chronologically.
    public static string WriteMoment(DateTimeOffset moment) =>
        moment.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Invariant);

    /// The moment a record holds; unparseable reads as the very beginning.
    public static DateTimeOffset Moment(string at) =>
        DateTimeOffset.TryParse(at, Invariant, DateTimeStyles.None, out var when)
            ? when : DateTimeOffset.MinValue;

    /// Whether the reading was taken before noon — the morning half of a
    /// day-parted BP pair. "Taken" is read off the hour of the moment the reading
    /// records, in the offset it was recorded with.
    public static bool IsMorning(Reading reading) => reading.Moment.Hour < 12;

    // -- selection --

    /// The readings in the local-day window, newest first. Either bound absent is
    /// open there: no bounds is everything, no `from` is everything before
    /// `through`.
    public static IReadOnlyList<Reading> Between(IEnumerable<Reading> readings, string from, string through)
    {
        var list = new List<Reading>();
        // Days are compared as ordinal strings. This follows date order only while every Day and
        // bound is zero-padded yyyy-MM-dd. Both bounds are inclusive, and an empty bound leaves
        // that side open.
        list.AddRange(readings.Where(r =>
            (from.Length == 0 || string.CompareOrdinal(r.Day, from) >= 0)
            && (through.Length == 0 || string.CompareOrdinal(r.Day, through) <= 0))
            .OrderByDescending(r => r.Moment));
        return list;
    }

    // -- the summary --

    /// What the window's pressure amounts to in one glance: every mean over the
    /// readings that carried one, rounded to a whole number. Means, not the
    /// newest — a single reading happens to a person, the mean across days is
    /// the thing being tracked.
    public static PressureSummary Pressure(IEnumerable<Reading> readings, HealthPerson? person)
    {
        // The morning and evening split uses the hour in each reading's own recorded offset, not
        // one shared zone. The two halves together always cover every pressure reading.
        var bp = readings.Where(r => r.IsBloodPressure).ToList();
        var morning = bp.Where(IsMorning).ToList();
        var evening = bp.Where(r => !IsMorning(r)).ToList();
        return new PressureSummary(
            bp.Count,
            Mean(bp.Select(r => r.Systolic)), Mean(bp.Select(r => r.Diastolic)), Mean(bp.Select(r => r.Pulse)),
            bp.Count(r => OverTarget(r, person)), bp.Count(r => r.Afib), bp.Count(r => r.Irregular),
            Mean(morning.Select(r => r.Systolic)), Mean(morning.Select(r => r.Diastolic)),
            Mean(evening.Select(r => r.Systolic)), Mean(evening.Select(r => r.Diastolic)));
    }

    /// The change across a value's readings in the window: oldest, newest, and the
    /// difference — the line a reader's eye wants under a column of three dozen
    /// numbers. Positive is up; null when the window has none of it.
    public static (decimal First, decimal Last, decimal Delta)? Change(
        IEnumerable<Reading> readings, Func<Reading, decimal?> value)
    {
        // Only readings that have this value take part. OrderBy is stable, so readings at the same
        // moment keep their input order when picking first and last.
        var ordered = readings.Where(r => value(r) is not null).OrderBy(r => r.Moment).ToList();
        if (ordered.Count == 0) return null;
        var first = value(ordered[0])!.Value;
        var last = value(ordered[^1])!.Value;
        return (first, last, last - first);
    }

    /// The first day of a window ending at `today` of `days` days, as yyyy-MM-dd —
    /// "7" meaning today and the six days before it, the way a weekly report means
    /// this week. Null `days` is no window at all, which reads as "everything".
    public static string PeriodStart(string today, int? days)
    {
        // An empty string is what Between treats as an open bound.
        if (days is not { } n) return "";
        var end = DateOnly.ParseExact(today, "yyyy-MM-dd", Invariant);
        // For days = 7, the start is today minus 6, so the window is seven days including today.
        // Zero gives tomorrow, which selects nothing, and a negative count moves the start into
        // the future. A today that is not yyyy-MM-dd throws.
        return end.AddDays(1 - n).ToString("yyyy-MM-dd", Invariant);
    }

    /// A mean of the values that are present, rounded to a whole number the way a
    /// BP is read; null when there are none. An absent is not a 0 — the same line
    /// the derivation of BMI is held to, because averaging a missing half in as
    /// zero would move every mean on the screen.
    internal static decimal? Mean(IEnumerable<decimal?> values)
    {
        var present = values.Where(v => v is not null).Select(v => v!.Value).ToList();
        // Absent values are dropped before averaging, so they do not pull the mean down. For
        // example, 120, null and 121 average to 120.5, which rounds away from zero to 121.
        return present.Count == 0 ? null : Math.Round(present.Average(), 0, MidpointRounding.AwayFromZero);
    }
}
