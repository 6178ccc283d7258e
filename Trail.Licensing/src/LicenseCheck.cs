namespace Trail.Licensing;

/// <summary>What checking a licence found: either a licence, or the problem that kept one from being accepted.</summary>
public sealed record LicenseCheck(License? License, LicenseProblem? Problem)
{
	/// <summary>True when a licence was accepted.</summary>
	public bool IsValid => License is not null;

	/// <summary>A check that accepted no licence, for the given reason.</summary>
	internal static LicenseCheck Fail(LicenseProblem problem) => new(null, problem);
}
