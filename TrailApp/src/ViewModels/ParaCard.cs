using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Para;

namespace TrailApp.ViewModels;

/// <summary>
/// One card the way the library reads it: the row behind it (with its title), its
/// picture, the lead line, and what comes under as real content.
/// </summary>
public sealed record ParaCard(ParaRow Row, PictureView? Picture, string? Line, string? Under = null)
{
    public string Title => Row.Title;
    public bool Archived => Row.Archived;
    public bool HasPicture => Picture?.IsHere == true;
    public bool HasUnder => !string.IsNullOrEmpty(Under);

    /// A card's picture is its embed, with the wrapper and any alias taken off.
    public static PictureView? PictureOf(string? image)
    {
        if (string.IsNullOrWhiteSpace(image)) return null;   // nothing given: this card has no picture

        var arg = image.Trim();
        // An embed wrapper is checked before a plain link so that "![[a.png]]" loses all five
        // wrapper characters, not just the brackets.
        if (arg.StartsWith("![[", System.StringComparison.Ordinal) && arg.EndsWith("]]", System.StringComparison.Ordinal)) arg = arg[3..^2];
        else if (arg.StartsWith("[[", System.StringComparison.Ordinal) && arg.EndsWith("]]", System.StringComparison.Ordinal)) arg = arg[2..^2];
        // Anything after the first pipe is an alias or size, so "[[a.png|200]]" yields "a.png".
        var pipe = arg.IndexOf('|');
        if (pipe >= 0) arg = arg[..pipe];

        // A wrapper with only spaces or an alias inside leaves an empty name, which counts as no
        // picture.
        return arg.Trim() is { Length: > 0 } name ? new PictureView(name) : null;
    }
}
