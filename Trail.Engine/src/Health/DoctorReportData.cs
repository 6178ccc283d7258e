namespace Trail.Engine.Health;

// The numbers a report for the doctor shows for one span.
public sealed record DoctorReportData(
    string From,
    string Through,
    PressureSummary Pressure,
    IReadOnlyList<PressureDay> PressureDays,
    IReadOnlyList<Reading> PressureReadings,
    (decimal Low, decimal High, decimal Avg)? Weight,
    IReadOnlyList<Reading> BodyReadings,
    Reading LastBody,
    GlucoseSummary Glucose,
    IReadOnlyList<Medication> Plan,
    IReadOnlyList<Medication> Started,
    IReadOnlyList<Medication> Ended,
    IReadOnlyList<Adherence> Adherence);
