using Avalonia;

namespace TrailApp.ViewModels;

/// <summary>
/// One event bar as the calendar draws it, lane placement and
/// edges already decided engine-side. <c>Column</c> and
/// <c>Length</c> place the bar, columns counting from zero;
/// <c>FromBefore</c> and <c>GoesOn</c> say the event began or
/// ends outside its own week, which decides the square or rounded
/// edge. A declined event is struck and faded.
/// <br/>
/// <c>Color</c>, when present, is the category's glyph colour in
/// hex: the bar is pale with a bold glyph of that colour. An event
/// without a category keeps the plain accent bar.
/// </summary>
public record SpanBarView(
    string Day,
    string Text,
    int Column,
    int Length,
    bool FromBefore,
    bool GoesOn,
    bool IsDeclined,
    string? Color = null)
{
    /// <summary>True when the event has a category colour to use.</summary>
    public bool HasColor => Color is not null;

    /// <summary>
    /// Corner radii, rounded only where the event begins or ends
    /// within this week; square where it runs on past the edge.
    /// </summary>
    public CornerRadius Corners => new(
        FromBefore ? 0 : 5,
        GoesOn ? 0 : 5,
        GoesOn ? 0 : 5,
        FromBefore ? 0 : 5);

    /// <summary>
    /// Left and right inset where the event begins or ends in this
    /// week; none where it runs on past the edge.
    /// </summary>
    public Thickness Inset => new(
        FromBefore ? 0 : 3,
        1,
        GoesOn ? 0 : 3,
        1);
}
