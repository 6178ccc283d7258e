namespace TrailApp.Services;

/// <summary>What a snapshot brings back: what got made, what got changed, and how the
/// companies and lists came across.</summary>
public sealed record ImportResult(int Made, int Changed, int Companies, int Lists);
