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
