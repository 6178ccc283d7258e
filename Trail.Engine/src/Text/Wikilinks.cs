/*
 * Turns wikilinks in markdown into standard markdown links or plain display text, using one regex
 * for both paths. ToMarkdownLinks scans line by line, leaves fenced code untouched and rewrites
 * each match outside it. DisplayWikilinks supplies the visible text, which serves both as link
 * labels and as the flattened form of embeds.
 */
using System;
using System.Text.RegularExpressions;

namespace Trail.Engine.Text;

/// Obsidian wikilinks: `[[note]]`, `[[note|display]]`, `![[note]]` embeds.
public static partial class Wikilinks
{
    public const string Scheme = "wikilink";

    /// <summary>
    /// Group 1 is the target, up to the first `|` or `]`. Optional group 2 is the alias, and a
    /// leading `!` marks an embed.
    /// </summary>
    [GeneratedRegex(@"!?\[\[([^\]|]+)(?:\|([^\]]*))?\]\]")]
    private static partial Regex Display();

    public static string ToMarkdownLinks(string markdown)
    {
        var lines = markdown.Split('\n');
        // Holds the marker of the open fence, which closes only on the same marker. Fence lines
        // themselves are never rewritten.
        string? fence = null;
        for (var index = 0; index < lines.Length; index++)
        {
            var trimmed = lines[index].TrimStart();
            var fenceMarker = trimmed.StartsWith("```", StringComparison.Ordinal)
                ? "```"
                : trimmed.StartsWith("~~~", StringComparison.Ordinal)
                    ? "~~~"
                    : null;
            if (fenceMarker is not null)
            {
                if (fence is null)
                {
                    fence = fenceMarker;
                }
                else if (fence == fenceMarker)
                {
                    fence = null;
                }
                continue;
            }

            if (fence is not null)
            {
                continue;
            }

            lines[index] = Display().Replace(lines[index], match =>
            {
                // Embeds become their display text, with no link.
                if (match.Value.StartsWith('!'))
                {
                    return DisplayWikilinks(match.Value);
                }
                var target = JsText.Trim(match.Groups[1].Value);
                if (target == "")
                {
                    return match.Value;
                }

                // Brackets in the label are escaped so they cannot end the link text early. The
                // target keeps any subpath and is percent-encoded, so [[My Note]] becomes [My
                // Note](wikilink:My%20Note).
                var display = DisplayWikilinks(match.Value)
                    .Replace("[", "\\[")
                    .Replace("]", "\\]");
                return $"[{display}]({Scheme}:{Uri.EscapeDataString(target)})";
            });
        }

        return string.Join('\n', lines);
    }

    /// <summary>
    /// Cuts the target at the first `#` or `^`, so "Note#Intro" gives "Note".
    /// </summary>
    private static string WithoutSubpath(string target) =>
        JsText.Trim(target.Split('#')[0].Split('^')[0]);

    public static string DisplayWikilinks(string text) =>
        Display().Replace(text, match =>
        {
            var alias = match.Groups[2];
            // A non-blank alias wins, trimmed: [[Note|see]] shows "see".
            if (alias.Success && JsText.Trim(alias.Value) != "")
            {
                return JsText.Trim(alias.Value);
            }
            var target = JsText.Trim(match.Groups[1].Value);
            if (target == "")
            {
                return match.Value;
            }

            // A target made only of a subpath, like "#Intro", strips to "" and is shown whole.
            var plain = WithoutSubpath(target);
            return plain != "" ? plain : target;
        });
}
