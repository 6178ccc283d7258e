using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Trail.Licensing;

/// <summary>
/// Checks a licence text against the trusted keys. The text is the licence as JSON, then a last line with the id
/// of the key it was signed with and the signature (ECDSA P-256 over SHA-256, r and s as 64 bytes, base64), separated by a space:
/// <code>{"format":1,"id":...}
/// personal-2026-1 3q2+7w...</code>
/// The signature is over the JSON lines as UTF-8, joined by LF.
/// </summary>
public sealed class LicenseVerifier(IReadOnlyDictionary<string, string> trusted)
{
	/// <summary>The product this build runs: the one a licence names unless it says otherwise.</summary>
	private static readonly string Product = new License().Product;

	/// <summary>The licence in <paramref name="text"/> when it verifies, else the problem with it.</summary>
	public LicenseCheck Check(string text)
	{
		var lines = text.Replace("\r\n", "\n").Trim().Split('\n');
		if (lines.Length < 2) return LicenseCheck.Fail(LicenseProblem.NotALicense);
		var signed = Encoding.UTF8.GetBytes(string.Join('\n', lines[..^1]));
		var last = lines[^1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (last.Length != 2) return LicenseCheck.Fail(LicenseProblem.NotALicense);

		License? license;
		try { license = JsonSerializer.Deserialize(signed, LicenseJson.Default.License); }
		catch (JsonException) { return LicenseCheck.Fail(LicenseProblem.NotALicense); }
		if (license is null) return LicenseCheck.Fail(LicenseProblem.NotALicense);
		if (license.Format > new License().Format) return LicenseCheck.Fail(LicenseProblem.NewerFormat);

		if (!trusted.TryGetValue(last[0], out var key)) return LicenseCheck.Fail(LicenseProblem.UnknownKey);
		if (!Verifies(key, signed, last[1])) return LicenseCheck.Fail(LicenseProblem.BadSignature);

		if (license.Product != Product || license.Generation > Generation.Required)
			return LicenseCheck.Fail(LicenseProblem.OtherProduct);
		return new LicenseCheck(license, null);
	}

	private static bool Verifies(string publicKey, byte[] signed, string signature)
	{
		try
		{
			using var ecdsa = ECDsa.Create();
			ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
			return ecdsa.VerifyData(signed, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
		}
		catch (Exception e) when (e is FormatException or CryptographicException)
		{
			return false;
		}
	}
}
