using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Trail.Licensing;

/// <summary>
/// What a license holds: the product, its holder, its dates and the features
/// it grants.
/// </summary>
public sealed record License
{
    /// <summary>The schema version.</summary>
    public int Format { get; init; } = 1;

    /// <summary>This license's own identity.</summary>
    public Guid Id { get; init; }

    /// <summary>The license key.</summary>
    public string Key { get; init; } = "";

    /// <summary>The software this is for.</summary>
    public string Product { get; init; } = "NODAtrail Personal";

    /// <summary>The edition the licensee chose.</summary>
    public string Edition { get; init; } = "";

    /// <summary>Whether the edition is an evaluation rather than a bought one.</summary>
    [JsonIgnore]
    public bool IsEvaluation => Edition.Equals("evaluation", StringComparison.OrdinalIgnoreCase);

    /// <summary>Who the license is for.</summary>
    public Licensee Licensee { get; init; } = new();

    /// <summary>The day it was issued.</summary>
    public DateOnly Issued { get; init; }

    /// <summary>The last day it runs, or none.</summary>
    public DateOnly? Expires { get; init; }

    /// <summary>Whether <paramref name="today"/> is still covered.</summary>
    public bool RunsOn(DateOnly today) => Expires is not { } last || today <= last;

    /// <summary>A revision number.</summary>
    public int Generation { get; init; } = 1;

    /// <summary>The features the licensee listed, by id.</summary>
    public IReadOnlyList<string> Features { get; init; } = [];

    /// <summary>Whether the license lists <paramref name="feature"/>.</summary>
    public bool Lists(string feature) => Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>How far the licensee scaled the edition.</summary>
    public LicenseLimits Limits { get; init; } = new();

    /// <summary>The households this license is for, by id; none means any.</summary>
    public IReadOnlyList<string> Households { get; init; } = [];

    /// <summary>Whether this license runs for the household <paramref name="household"/>,
    /// by id. A null id (no household) matches only a household-less license.</summary>
    public bool AppliesTo(string? household) =>
        Households.Count == 0 || household is not null && Households.Contains(household, StringComparer.Ordinal);

    /// <summary>The license this one replaces, if any.</summary>
    public Guid? Supersedes { get; init; }
}

/// <summary>Who the license is for.</summary>
public sealed record Licensee
{
    /// The person's name.
    public string Name { get; init; } = "";
    /// The company or organization. <see cref="Display"/> prefers it when set.
    public string Company { get; init; } = "";
    /// The email the license was issued to.
    public string Email { get; init; } = "";

    /// <summary>Company when there is one, otherwise the name.</summary>
    [JsonIgnore]
    public string Display => Company.Length > 0 ? Company : Name;
}

/// <summary>How far a license scaled the edition.</summary>
public sealed record LicenseLimits
{
    /// <summary>The writer limit, if any.</summary>
    public int? Writers { get; init; }
}
