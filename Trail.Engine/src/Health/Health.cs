namespace Trail.Engine.Health;

// A device or manual reading: a blood-pressure cuff, a body scale or a sugar meter. The record carries every
// measure any of these can produce; a reading leaves the rest empty. `Source` records where it came from,
// "manual" by default, and `SourceName` is the device's own label for that reader where it supplied one.
// `Moment` and `Day` are the parsed instant and its calendar day as written in `At`; the `init` accessors
// are copy-on-write for the record's `with`.
public sealed record Reading(Guid Id, Guid Person, string At, decimal? Systolic = null, decimal? Diastolic = null,
    decimal? Pulse = null, bool Irregular = false, bool Afib = false,
    decimal? Weight = null, decimal? BodyFat = null, decimal? SkeletalMuscle = null, decimal? VisceralFat = null,
    decimal? RestingMetabolism = null, decimal? Bmi = null, decimal? BodyAge = null,
    decimal? Glucose = null, string GlucoseWhen = "",
    string Arm = "", string Position = "", string Note = "", string Source = "manual", string SourceName = "")
{
    // The parsed `Moment' and the reading's own date part of `At', not a UTC conversion.
    public DateTimeOffset Moment => Readings.Moment(At);
    /// <summary>
    /// The first ten characters are taken as the calendar day, so `At` is expected to start with a
    /// date such as "2024-03-05"; a shorter string is returned whole rather than failing.
    /// </summary>
    public string Day => At.Length >= 10 ? At[..10] : At;

    // Which kind of reading this is follows from which measures are present.
    public bool IsBloodPressure => Systolic != null && Diastolic != null;
    /// <summary>
    /// A body reading holds at least one of the measures the body sheet writes; a weight alone counts.
    /// </summary>
    public bool IsBody =>
        Weight != null || BodyFat != null || SkeletalMuscle != null || VisceralFat != null ||
        RestingMetabolism != null || Bmi != null || BodyAge != null;
    /// <summary>
    /// These checks are independent, so one reading can count as more than one kind when it carries
    /// measures of each.
    /// </summary>
    public bool IsGlucose => Glucose != null;
}

// A person whose readings these are, with a height, a birth year and a personal blood-pressure target
// (135/85 by default). The record's `init' accessors are copy-on-write for the record's with-expressions.
public sealed record HealthPerson(Guid Id, string Name, decimal? Height = null, int? Born = null,
    int TargetSystolic = 135, int TargetDiastolic = 85);
