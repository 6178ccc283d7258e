namespace Trail.Print.Layout;

/// <summary>An empty space of a given height.</summary>
public sealed class Space(float height) : Block
{
    /// <summary>
    /// Draws nothing; the height alone pushes later slices down.
    /// </summary>
    public override IReadOnlyList<Slice> Slices(float width) =>
        [new Slice(height, (_, _, _) => { })];
}
