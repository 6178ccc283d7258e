namespace Trail.Engine.Health;

/// <summary>
/// What someone is on, and whether each dose was taken. The plan ("metformin 850mg, with
/// breakfast and supper") and the answer ("yes, took it, 08:14" / "no, skipped it") are kept apart for the
/// same reason a workout's plan is apart from what was done to it: the plan changes shape without the past
/// changing, and an old entry reads the same years on (so a reminder that fired unanswered stays
/// "missed", rather than someone editing the log to say it was taken). A medication's history is its
/// records: started, dose changed names a new <c>medication</c> rather than editing the old one, so the
/// record of what someone was taking and when stays honest.
///
/// Those entries are the <see cref="HealthKind"/>'s: <c>medication</c> the plan, <c>dose</c> the answer to
/// one. They live in the same daily log as the readings, walking and the rest of a day's account rather
/// than somewhere of their own: so this says what already exists, and a reminder reads the files the rest
/// of the time.
/// </summary>
public sealed record Medication(
	Guid Id, Guid Person,
	string Name, IReadOnlyList<string> Times,
	string Strength = "", string Dose = "",
	string Days = "daily",
	string From = "", string Until = "",
	bool AsNeeded = false, string Purpose = "", string PrescribedBy = "", string Note = "", bool Remind = true);

/// <summary> One answer, against a scheduled time: <see cref="Status"/> is "taken" or "skipped". </summary>
public sealed record Dose(Guid Id, Guid Medication, string Due, string At, string Status)
{
	/// <summary>
	/// The match is exact and case-sensitive. Any other status string is neither taken nor skipped,
	/// so that dose counts as missed in adherence.
	/// </summary>
	public bool IsTaken => Status == "taken";
	public bool IsSkipped => Status == "skipped";
}

/// <summary> One scheduled dose: what the upcoming-doses view reads. </summary>
public sealed record DueDose(Medication Medication, string Due)
{
	/// <summary> The scheduled time, <c>HH:mm</c>. </summary>
	public string Time => Due.Length >= 16 ? Due.Substring(11, 5) : "";
}
