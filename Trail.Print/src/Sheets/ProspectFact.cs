namespace Trail.Print.Sheets;

/// <summary>A single labelled fact of the vessel.</summary>
/// <param name="Label">The short phrase, already in prose — no "Capacity annuelle :".</param>
/// <param name="Value">The value, source wording and all; never normalised.</param>
public sealed record ProspectFact(string Label, string Value);
