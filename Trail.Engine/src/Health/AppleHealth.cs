using Trail.Engine.Ledger;

namespace Trail.Engine.Health
{
    /// <summary>
    /// A sample from an Apple Health export: its UUID, kind, instant, value and source, with an optional second
    /// value and the meal time where the export gives one.
    /// </summary>
    public sealed record AppleHealthSample(
        string Uuid,
        AppleHealthKind Kind,
        string At,
        decimal Value,
        string Source,
        string SourceName,
        decimal? Second = null,
        string MealTime = "");

    /// <summary>
    /// A reading with the identity of the sample it was made from kept beside it.
    /// </summary>
    public sealed record AppleHealthReading(string Uuid, Reading Reading);
}
