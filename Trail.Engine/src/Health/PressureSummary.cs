namespace Trail.Engine.Health;

/// The pressure readings in a window, boiled down to a few numbers. Means rather
/// than the newest reading: one reading is a reading, and the point of the
/// collection is which way the mean is moving.
public sealed record PressureSummary(
    int Count,
    decimal? Systolic,
    decimal? Diastolic,
    decimal? Pulse,
    int OverTarget,
    int Afib,
    int Irregular,
    // The day parted: readings taken before noon are the morning half, the rest
    // the evening. (Moment.Hour < 12). Null means the half was empty — absent is
    // not zero, the one line every derived number here holds.
    decimal? MorningSystolic = null,
    decimal? MorningDiastolic = null,
    decimal? EveningSystolic = null,
    decimal? EveningDiastolic = null);
