namespace Trail.Engine.Health;

/// <summary>The numbers a reading or a person can carry, each with its own plausible range.</summary>
public enum HealthValue
{
    Systolic,
    Diastolic,
    Pulse,
    Weight,
    BodyFat,
    SkeletalMuscle,
    VisceralFat,
    RestingMetabolism,
    Bmi,
    BodyAge,
    Glucose,
    Height,
}

/// <summary>The kinds of Apple Health sample the import reads.</summary>
public enum AppleHealthKind
{
    BloodPressure,
    HeartRate,
    Weight,
    BodyFat,
    Bmi,
    Glucose,
}

/// <summary>A list already sorted across every kind of reading, newest first, handed out read-only.</summary>
public sealed class SortedArrayAgainstEveryOtherKind<T>(T[] items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
