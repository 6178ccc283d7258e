using System.Text.RegularExpressions;
using Trail.Engine.Text;

namespace Trail.Engine.Para;

/// <summary>
/// Rewriting <c>[[links]]</c> when a note is renamed.
///
/// A link may keep a folder in its target, as in <c>![[project/index]]</c>, and may
/// carry an anchor or label, which stays where it is.
/// </summary>
public static partial class Renames
{
    /// <summary>
    /// The target stops at the first ], |, # or ^, so an anchor or label falls into rest and is
    /// written back unchanged.
    /// </summary>
    [GeneratedRegex(@"(?<open>!?\[\[)(?<target>[^\]|#^]*)(?<rest>[^\]]*)\]\]")]
    private static partial Regex Link();

    /// <summary>
    /// Rewrites every link to <paramref name="from"/> so that it points to
    /// <paramref name="to"/>, keeping the folder the link was written in.
    /// </summary>
    public static string RenameLinks(string text, string from, string to)
    {
        // Text without [[ cannot hold a link and is returned as it is, without running the
        // pattern.
        if (string.IsNullOrEmpty(text) || !text.Contains("[[", StringComparison.Ordinal))
        {
            return text;
        }
        return Link().Replace(text, match =>
        {
            string target = match.Groups["target"].Value;
            // Only the part after the last slash is compared, so [[project/index]] matches a
            // rename of index.
            int slash = target.LastIndexOf('/');
            string title = slash < 0 ? target : target[(slash + 1)..];
            if (!CaseFold.TitlesMatch(title, from))
            {
                return match.Value;
            }
            // The folder keeps its trailing slash: for project/index renamed to home, project/ +
            // home gives project/home.
            string folder = slash < 0 ? "" : target[..(slash + 1)];
            return $"{match.Groups["open"].Value}{folder}{to}{match.Groups["rest"].Value}]]";
        });
    }

    /// <summary>Whether the text links to the note with that name.</summary>
    public static bool Links(string text, string from) =>
        !string.IsNullOrEmpty(text) && RenameLinks(text, from, "\0") != text;

    /// <summary>
    /// The titles with every one that matches <paramref name="from"/> replaced by
    /// <paramref name="to"/>, or null when none matches.
    /// </summary>
    public static IReadOnlyList<string>? RenameIn(IReadOnlyList<string> titles, string from, string to)
    {
        // Returning null rather than an equal copy tells the caller there is nothing to save.
        if (!titles.Any(t => CaseFold.TitlesMatch(t, from)))
        {
            return null;
        }
        List<string> result = [];
        result.AddRange(titles.Select(t => CaseFold.TitlesMatch(t, from) ? to : t));
        return result.AsReadOnly();
    }
}
