namespace Trail.Licensing;

/// <summary>The public keys this build trusts for verifying licence signatures.</summary>
public static class TrustedKeys
{
	/// <summary>A further public key trusted by this build.</summary>
	public const string Handover = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETsvKcxIdsW/13Ra+Nkw5nGM2xRGDLeibwRM8CUBINcYcC8Hl4lefdClpYhwTBBjcNzdV5MV2hEnUT6OSb7iaiQ==";

	/// <summary>Trusted public keys, found by the key id a licence names.</summary>
	public static IReadOnlyDictionary<string, string> Production { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
	{
		["personal-2026-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEIxKv+7kTUa/SrEzvkqpLWmMLIWYoOO6XcXByHIUEkRmogdv++gHgwezETLF1fwakVukRDtZc6f+j2O63HTvs3w==",
	};
}
