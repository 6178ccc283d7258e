namespace Trail.Licensing;

/// <summary>A feature's current state: owned, in a trial, or read-only.</summary>
public enum FeatureState
{
	/// <summary>
	/// Explicit values fix each name's number, so reordering or adding members does not shift
	/// existing ones.
	/// </summary>
	Licensed = 0,
	Trial = 1,
	ReadOnly = 2,
}

/// <summary>The generation of licences this product recognises.</summary>
public static class Generation
{
	/// <summary>The generation this product reads.</summary>
	public const int Required = 1;
}

/// <summary>Why a licence that is there was not accepted.</summary>
public enum LicenseProblem
{
	/// <summary>Not a licence at all.</summary>
	NotALicense,

	/// <summary>A format newer than this build reads.</summary>
	NewerFormat,

	/// <summary>Signed with a key this build does not know.</summary>
	UnknownKey,

	/// <summary>Does not verify against the key it names.</summary>
	BadSignature,

	/// <summary>Issued for another product or another generation.</summary>
	OtherProduct,
}

/// <summary>Why a feature is read-only.</summary>
public enum ReadOnlyReason
{
	/// <summary>
	/// None is zero, the enum's default, and pairs with a usable feature.
	/// </summary>
	None = 0,
	NotLicensed = 1,
	OlderGeneration = 2,
	TrialOver = 3,
	NotInEvaluation = 4,
	EvaluationOver = 5,
	StoreAlone = 6,
	StoreJoined = 7,
}
