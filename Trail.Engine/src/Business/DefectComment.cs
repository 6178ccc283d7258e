/*
 * Records one comment against a defect's Guid; Text defaults to empty and Author may be null.
 */
namespace Trail.Engine.Business;

/// <summary>A comment on a defect.</summary>
public sealed record DefectComment
{
    public required Guid Defect { get; init; }
    public required string Created { get; init; }
    public string? Author { get; init; }
    public string Text { get; init; } = "";
}
