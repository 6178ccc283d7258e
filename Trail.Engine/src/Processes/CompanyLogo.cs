namespace Trail.Engine.Processes;

/// <summary>A company's logo: a wide picture and a square one, each with its file name, and whether the square stands alone as a plate. Either picture may be missing; None carries neither.</summary>
public sealed record CompanyLogo(byte[] Wide, string WideName, byte[] Square, string SquareName, bool Plate)
{
    /// <summary>
    /// Both pictures are null and both names empty here, so callers must null-check Wide and
    /// Square.
    /// </summary>
    public static CompanyLogo None { get; } = new(null, "", null, "", false);
}
