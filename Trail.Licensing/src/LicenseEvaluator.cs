namespace Trail.Licensing;

/// <summary>The program's own trial clock.</summary>
public static class Clock
{
	/// <summary>The days a new data folder runs every feature on trial, counted from the recorded trial start.</summary>
	public const int AddCompatibility = 30;
}

/// <summary>Turns the licences held, the day and the trial clock into <see cref="Entitlements"/>.</summary>
public static class LicenseEvaluator
{
	/// <summary>
	/// A verdict for every feature in <see cref="Features.All"/>. A current licence in force grants what it lists
	/// (an evaluation licence only <see cref="Features.Evaluation"/>); the rest run on trial for
	/// <paramref name="trialDays"/> days from <paramref name="trialStart"/>, and are read-only after.
	/// </summary>
	public static Entitlements Evaluate(IReadOnlyList<License> held, int trialDays, DateOnly today, DateOnly trialStart)
	{
		var inForce = held.Where(license => license.RunsOn(today)).ToList();
		var current = inForce.Where(license => license.Generation >= Generation.Required).ToList();
		// The last day of the trial; past it the trial is over.
		var trialLast = trialStart.AddDays(trialDays - 1);
		var trial = today <= trialLast;

		var verdicts = new Dictionary<string, FeatureVerdict>(StringComparer.Ordinal);
		foreach (var feature in Features.All)
		{
			var granted = current.Any(license => license.Lists(feature)
				&& (!license.IsEvaluation || Features.InEvaluation(feature)));
			verdicts[feature] = granted ? new FeatureVerdict(feature, FeatureState.Licensed, ReadOnlyReason.None)
				: trial ? new FeatureVerdict(feature, FeatureState.Trial, ReadOnlyReason.None)
				: new FeatureVerdict(feature, FeatureState.ReadOnly, Reason(held, inForce, feature));
		}

		var evaluations = current.Where(license => license.IsEvaluation).ToList();
		return new Entitlements(
			verdicts,
			inForce,
			// The largest cap among the current licences; one without a cap, or none at all, sets no cap.
			current.Count == 0 || current.Any(license => license.Limits.Writers is null)
				? null
				: current.Max(license => license.Limits.Writers),
			trial ? trialLast : null,
			evaluations.Count == 0 || evaluations.Any(license => license.Expires is null)
				? null
				: evaluations.Max(license => license.Expires),
			IsSigned: current.Count > 0);
	}

	/// <summary>Why a feature no licence grants is read-only once the trial is over.</summary>
	private static ReadOnlyReason Reason(IReadOnlyList<License> held, IReadOnlyList<License> inForce, string feature)
	{
		var listing = held.Where(license => license.Lists(feature)).ToList();
		if (listing.Any(license => inForce.Contains(license) && license.Generation < Generation.Required))
			return ReadOnlyReason.OlderGeneration;
		if (listing.Any(license => license.IsEvaluation && inForce.Contains(license)))
			return ReadOnlyReason.NotInEvaluation;
		if (listing.Any(license => license.IsEvaluation))
			return ReadOnlyReason.EvaluationOver;
		return held.Count > 0 ? ReadOnlyReason.NotLicensed : ReadOnlyReason.TrialOver;
	}
}
