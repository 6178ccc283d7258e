namespace Trail.Licensing;

/// <summary>What a store edition may do. Two outcomes only: joined, where every feature is read-only, and not
/// joined, where the features in <see cref="AloneWrites"/> are usable and the rest are read-only.</summary>
public static class StorePolicy
{
	/// <summary>Per feature, against what <paramref name="joined"/> says about this machine now.</summary>
	public static Entitlements Evaluate(bool joined) => joined ? Joined : Alone;

	private static Entitlements Make(bool joined)
	{
		var verdicts = new Dictionary<string, FeatureVerdict>(StringComparer.Ordinal);
		// Every id in Features.All gets a verdict, so a lookup for a known feature always finds
		// one.
		foreach (var feature in Features.All)
			verdicts[feature] = joined
				? new FeatureVerdict(feature, FeatureState.ReadOnly, ReadOnlyReason.StoreJoined)
				: AloneWrites.Contains(feature, StringComparer.Ordinal)
					? new FeatureVerdict(feature, FeatureState.Licensed, ReadOnlyReason.None)
					: new FeatureVerdict(feature, FeatureState.ReadOnly, ReadOnlyReason.StoreAlone);

		// IsSigned is true only for the not-joined outcome.
		return new Entitlements(verdicts, Array.Empty<License>(), null, null, null, IsSigned: !joined);
	}

	/// <summary>Feature ids that stay usable on a machine that has not joined.</summary>
	public static IReadOnlyList<string> AloneWrites { get; } = ["plan", "food", "trips"];

	/// <summary>
	/// Built once when the class is first used, so Evaluate hands out these shared instances. These
	/// initializers run in textual order after AloneWrites, which Make reads; moving them above it
	/// would have Make see a null list.
	/// </summary>
	private static readonly Entitlements Alone = Make(joined: false);
	private static readonly Entitlements Joined = Make(joined: true);
}
