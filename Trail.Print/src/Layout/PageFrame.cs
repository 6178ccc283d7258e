namespace Trail.Print.Layout;

/// <summary>
/// The furniture of a report page: the bar that ties a printout to the document it came from, and
/// the page number.
/// </summary>
public sealed record PageFrame(
    string Made,
    string PageOf,
    string? Notice = null,
    bool HeaderFromSecond = false)
{
    /// <summary>The distance between the body and a bar, and between the parts of a bar.</summary>
    public const float Gap = 4 * Mm;

    static readonly TextStyle Small = new TextStyle(8f, Weight.Regular, false, Inks.Quiet, 0f, false, 1.45f);

    /// <summary>
    /// PageOf is a composite format string with {0} as the page and {1} as the count; the invariant
    /// culture keeps digits identical whatever the machine's locale.
    /// </summary>
    public string PageLabel(int page, int count) =>
        String.Format(System.Globalization.CultureInfo.InvariantCulture, PageOf, page, count);

    public Block Footer(string name, int page, int count)
    {
        var block = new Row([
            (new Column.Star(1f), new Text([new Span(Named(name), Small)], Align.Left)),
            (new Column.Auto(), new Text([new Span(PageLabel(page, count), Small, Bold: true)], Align.Right))])
        { Gap = Gap };
        // The notice, when present, sits under the name and page line, and the whole bar is set
        // off by a rule above it.
        return new Box(new Stack(block, String.IsNullOrWhiteSpace(Notice)
            ? null
            : new Text([new Span(Notice!, Small)], Align.Left) { MarginTop = 0.8f * Mm }))
        { PadTop = 1.5f * Mm, Top = new Stroke(0.5f, Inks.Rule) };
    }

    public Block Header(string name) =>
        new Box(new Row([
            (new Column.Star(1f), new Text([new Span(name, Small with { Weight = Weight.SemiBold })], Align.Left)),
            (new Column.Auto(), new Text([new Span(Made, Small, Bold: true)], Align.Right))])
        { Gap = Gap })
        { PadBottom = 1.5f * Mm, Bottom = new Stroke(0.5f, Inks.Rule) };

    /// <summary>
    /// An empty name leaves just Made, with no leading separator.
    /// </summary>
    string Named(string name) => name.Length == 0 ? Made : name + " · " + Made;

    /// <summary>How high a bar lays out within the measure of the page.</summary>
    public static float Height(Block block, float width) =>
        block.Slices(width) is { Count: > 0 } slices ? Slice.Whole(slices).Height : 0f;
}
