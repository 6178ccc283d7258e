namespace Trail.Data;

/// <summary>What copying attachments into a space did: how many were copied, how many were there already,
/// and the paths found nowhere.</summary>
public sealed record AttachmentCopy(int Copied, int Present, IReadOnlyList<string> Missing);
