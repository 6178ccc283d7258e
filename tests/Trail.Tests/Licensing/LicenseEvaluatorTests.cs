/*
 * Checks licence verification and evaluation. Licences are signed with a fresh ECDSA key that the
 * test trusts under its own key id. LicenseVerifier.Check accepts or refuses the signed text.
 * LicenseEvaluator.Evaluate turns the accepted licences, a day count, today and a start date into
 * per-feature verdicts for the trial, licensed and evaluation periods.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Trail.Licensing;
using Xunit;

namespace Trail.Tests.Licensing;

public class LicenseEvaluatorTests
{
    private static readonly DateOnly Start = new(2026, 1, 1);
    /// <summary>
    /// Start plus Clock.AddCompatibility days is treated as the first day after the trial: the day
    /// before, every feature is still Trial.
    /// </summary>
    private static readonly DateOnly AfterTrial = Start.AddDays(Clock.AddCompatibility);

    /// <summary>A licence text signed with the test's own key, under the key id given.</summary>
    private static string Signed(ECDsa key, string keyId, License license)
    {
        // The signature covers the UTF-8 bytes of exactly this JSON, so the text after the line
        // break must not change. What follows is the key id, a space and the base64 signature.
        var json = JsonSerializer.Serialize(license, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return json + "\r\n" + keyId + " " + Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256));
    }

    private static (ECDsa Key, Dictionary<string, string> Trusted) TestKey()
    {
        // The trusted map pairs the key id with the base64 SubjectPublicKeyInfo of the P-256
        // public key.
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (key, new() { ["test-1"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) });
    }

    [Fact]
    public void VerifiedLicenceGrantsItsFeaturesAfterTheTrial()
    {
        var (key, trusted) = TestKey();
        var text = Signed(key, "test-1", new License { Id = Guid.NewGuid(), Edition = "family", Features = [Features.Finance], Limits = new() { Writers = 3 } });

        var check = new LicenseVerifier(trusted).Check(text);
        Assert.True(check.IsValid);
        // The verified licence is evaluated on the first day after the trial.
        var granted = LicenseEvaluator.Evaluate([check.License!], Clock.AddCompatibility, AfterTrial, Start);

        // Finance is licensed. Plan, not listed in the licence, becomes read-only as NotLicensed.
        // The licence limit of 3 writers is carried through.
        Assert.Equal(FeatureState.Licensed, granted.Verdicts[Features.Finance].State);
        Assert.True(granted.MayWrite(Features.Finance));
        Assert.Equal(ReadOnlyReason.NotLicensed, granted.Verdicts[Features.Plan].Reason);
        Assert.True(granted.AlwaysIncluded);
        Assert.Equal(3, granted.Writers);
    }

    [Fact]
    public void UnverifiableLicenceIsRefused()
    {
        var (key, trusted) = TestKey();
        var license = new License { Id = Guid.NewGuid(), Features = [Features.Finance] };

        // Signed by a key the build does not hold, under the id of the key it does.
        Assert.Equal(LicenseProblem.BadSignature, new LicenseVerifier(TrustedKeys.Production).Check(Signed(key, "personal-2026-1", license)).Problem);
        // A key id the production keys do not know yields UnknownKey. A known id signed with a
        // different key yields BadSignature.
        Assert.Equal(LicenseProblem.UnknownKey, new LicenseVerifier(TrustedKeys.Production).Check(Signed(key, "test-1", license)).Problem);
        // Changed after signing.
        var tampered = Signed(key, "test-1", license).Replace("finance", "trips");
        Assert.Equal(LicenseProblem.BadSignature, new LicenseVerifier(trusted).Check(tampered).Problem);
        // Text that does not have the licence shape is NotALicense.
        Assert.Equal(LicenseProblem.NotALicense, new LicenseVerifier(trusted).Check("hello").Problem);
    }

    [Fact]
    public void TrialEndMakesUnlicensedFeaturesReadOnly()
    {
        // The day before AfterTrial, every feature is in Trial and TrialEnds reports that same
        // day.
        var during = LicenseEvaluator.Evaluate([], Clock.AddCompatibility, AfterTrial.AddDays(-1), Start);
        Assert.All(Features.All, feature => Assert.Equal(FeatureState.Trial, during.Verdicts[feature].State));
        Assert.Equal(AfterTrial.AddDays(-1), during.TrialEnds);
        Assert.True(during.AlwaysIncluded);

        // From AfterTrial on, with no licence, every feature is read-only as TrialOver, no trial
        // end is reported and AlwaysIncluded turns false.
        var after = LicenseEvaluator.Evaluate([], Clock.AddCompatibility, AfterTrial, Start);
        Assert.All(Features.All, feature => Assert.Equal(new FeatureVerdict(feature, FeatureState.ReadOnly, ReadOnlyReason.TrialOver), after.Verdicts[feature]));
        Assert.Null(after.TrialEnds);
        Assert.False(after.AlwaysIncluded);
    }

    [Fact]
    public void EvaluationLicenceGrantsOnlyEvaluationFeaturesUntilItEnds()
    {
        // The evaluation licence lists both Plan and Finance and expires ten days after the trial.
        var evaluation = new License { Id = Guid.NewGuid(), Edition = "Evaluation", Features = [Features.Plan, Features.Finance], Expires = AfterTrial.AddDays(10) };

        var running = LicenseEvaluator.Evaluate([evaluation], Clock.AddCompatibility, AfterTrial, Start);
        Assert.True(running.MayWrite(Features.Plan));
        // Finance is listed on the licence yet stays read-only as NotInEvaluation. Only features
        // that evaluation covers are granted.
        Assert.Equal(ReadOnlyReason.NotInEvaluation, running.Verdicts[Features.Finance].Reason);
        Assert.Equal(evaluation.Expires, running.EvaluationEnds);

        // Eleven days after the trial is past the expiry, so Plan turns read-only as
        // EvaluationOver and no licence stays in force.
        var over = LicenseEvaluator.Evaluate([evaluation], Clock.AddCompatibility, AfterTrial.AddDays(11), Start);
        Assert.Equal(ReadOnlyReason.EvaluationOver, over.Verdicts[Features.Plan].Reason);
        Assert.Empty(over.InForce);
    }
}
