using System.Globalization;
using Trail.Licensing;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>One licence installed on this device, in the form the licence screen lists it.</summary>
public sealed record LicenceRow(License License)
{
    /// <summary>Who the licence is for.</summary>
    public string Who => License.Licensee.Display;

    /// <summary>Which edition that is licensed for.</summary>
    public string Edition => License.Edition;

    /// <summary>When the licence was issued.</summary>
    public string IssuedText => Loc.T("licence.issued", Formats.Date(License.Issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

    /// <summary>How many writers it allows, or that any number may write.</summary>
    public string WritersText => License.Limits.Writers is { } n
        ? Loc.T("licence.writers", n)
        : Loc.T("licence.writersAny");

    /// <summary>Its expiry, or nothing at all when it does not lapse.</summary>
    public string ExpiresText => License.Expires is { } d
        ? Loc.T("licence.expires", Formats.Date(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
        : "";

    /// <summary>Whether this is an evaluation copy rather than a purchased one.</summary>
    public bool IsEvaluation => License.IsEvaluation;
}

/// <summary>
/// One module line the licence screen lists.
/// </summary>
/// <param name="Label">The module's name.</param>
/// <param name="State">What the licence holds of it, in words.</param>
/// <param name="MayWrite">Whether the holder of this licence may record new work in this line.</param>
public sealed record LicenceModuleRow(string Label, string State, bool MayWrite);
