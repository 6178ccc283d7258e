namespace Trail.Licensing;

/// <summary>One feature's verdict: its state and, when read-only, why.</summary>
public sealed record FeatureVerdict(string Feature, FeatureState State, ReadOnlyReason Reason)
{
	/// <summary>True while the feature may be written: licensed or on trial.</summary>
	public bool MayWrite => State != FeatureState.ReadOnly;
}

/// <summary>
/// What a set of licences and the trial grant: a verdict per feature, the licences in force, the writer cap,
/// when the trial and an evaluation end, and whether a signed licence stands behind it.
/// </summary>
public sealed record Entitlements(
	IReadOnlyDictionary<string, FeatureVerdict> Verdicts,
	IReadOnlyList<License> InForce,
	int? Writers,
	DateOnly? TrialEnds,
	DateOnly? EvaluationEnds,
	bool IsSigned)
{
	/// <summary>Whether the part every licence includes may be written: with a signed licence or while the
	/// trial runs.</summary>
	public bool AlwaysIncluded => IsSigned || TrialEnds is not null;

	/// <summary>Whether <paramref name="feature"/> may be written; an unknown feature may not.</summary>
	public bool MayWrite(string feature) =>
		Verdicts.TryGetValue(feature, out var verdict) && verdict.MayWrite;
}
