namespace Trail.Print.Layout;

/// <summary>Forces the content it holds to start at the top of a fresh page.</summary>
public sealed class NewPage(Block child) : Block
{
    public override float Natural => child.Natural;

    public override IReadOnlyList<Slice> Slices(float width)
    {
        var slices = child.Slices(width);
        // Only the first slice is marked, so the child may still break across pages after its
        // opening. A child with no slices forces no break.
        if (slices.Count > 0) slices[0].PageBefore = true;
        return slices;
    }
}
