namespace Trail.Engine.Business;

/// <summary>One defect of the csv. Every value stays a string: the csv is authoritative and
/// holds the raw answer.</summary>
public sealed record Defect
{
    public required string Title { get; init; }
    /// <summary>
    /// Number and Origins are the keys DefectLinks joins defects to tickets by; both compare
    /// trimmed and case-blind.
    /// </summary>
    public string? Number { get; init; }
    public string? Origins { get; init; }
    /// <summary>
    /// Module is derived by DefectModules.Separated from Detected and Target.
    /// </summary>
    public string? Module { get; init; }
    public string? Detected { get; init; }
    public string? Target { get; init; }
    public string? ProductRisk { get; init; }
    public string? BusinessRisk { get; init; }
    public string? ImplementationRisk { get; init; }
    public string? Occurrence { get; init; }
    public string? Prio { get; init; }
    public string? Status { get; init; }
    public string? Notes { get; init; }
}
