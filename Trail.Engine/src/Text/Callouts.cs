namespace Trail.Engine.Text;

using System.Text.RegularExpressions;

/// <summary>An Obsidian `> [!kind]±title` callout, found in a run of lines.</summary>
public sealed record Callout(string Kind, CalloutFold Fold, string Title, IReadOnlyList<string> Lines, int From, int To);

/// <summary>
/// Callouts, the Obsidian renderer's answer to the disclosure triangle: a block quote that opens on a marked line and
/// shows as a callout or a collapsed block. <see cref="FindCallout"/> reads the states the renderer was handed, and
/// <see cref="FindCallouts"/> every one a document contains; <see cref="CalloutLines"/> writes one with the exact
/// spacing Obsidian's own buttons produce, so a line survives being written then read back unchanged.
/// </summary>
public static partial class Callouts
{
    /// <summary>
    /// Whitespace spelled out in full, the no-break and wide Unicode spaces included, so a marker
    /// padded with any of them still matches.
    /// </summary>
    private const string Space = @"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]";

    /// <summary>The opener line, its marker matched on its own, the title holding whatever followed the space.</summary>
    [GeneratedRegex("^>" + Space + @"*\[!([A-Za-z0-9_-]+)\]([+-]?)" + Space + @"*([^\n\r\u2028\u2029]*)\z")]
    private static partial Regex Opener();

    /// <summary>One body line. The marker is weighed apart from the text it carries, never as part of it.</summary>
    [GeneratedRegex("^>" + Space + @"?([^\n\r\u2028\u2029]*)\z")]
    private static partial Regex Quoted();

    /// <summary>The marker a fold is written with, empty for a callout that shows outright.</summary>
    public static string Marker(this CalloutFold fold) =>
        fold switch { CalloutFold.Open => "+", CalloutFold.Collapsed => "-", _ => "" };

    /// <summary>The first callout of this kind, the comparison being CaseFold's, so `status` matches `Status`.</summary>
    public static Callout? FindCallout(IReadOnlyList<string> lines, string kind)
    {
        var wanted = CaseFold.Fold(kind);

        for (var i = 0; i < lines.Count; i++)
        {
            var callout = CalloutAt(lines, i, wanted);

            if (callout is not null)
            {
                return callout;
            }
        }

        return null;
    }

    /// <summary>Every callout of this kind, in reading order and each reported once.</summary>
    public static IReadOnlyList<Callout> FindCallouts(IReadOnlyList<string> lines, string kind)
    {
        var wanted = CaseFold.Fold(kind);
        var found = new List<Callout>();

        for (var i = 0; i < lines.Count; i++)
        {
            var callout = CalloutAt(lines, i, wanted);

            if (callout is not null)
            {
                found.Add(callout);

                // Step past the whole run, its lines belonging to this callout.
                i = callout.To - 1;
            }
        }

        return found;
    }

    private static Callout? CalloutAt(IReadOnlyList<string> lines, int index, string wanted)
    {
        var opener = Opener().Match(lines[index]);

        // The kind is lowered here but wanted went through CaseFold, so a kind that normalization
        // or trimming would change never matches; the regex only admits ASCII letters, digits,
        // underscore and hyphen.
        if (!opener.Success || opener.Groups[1].Value.ToLowerInvariant() != wanted)
        {
            return null;
        }

        var body = new List<string>();
        int i;

        // The body is the run of contiguous quoted lines. The first line outside the quote is the callout's end.
        for (i = index + 1; i < lines.Count; i++)
        {
            var match = Quoted().Match(lines[i]);

            if (!match.Success)
            {
                break;
            }

            // Trailing space is trimmed from each body line, so a bare ">" yields an empty entry
            // and keeps its paragraph break.
            body.Add(JsText.TrimEnd(match.Groups[1].Value));
        }

        // Any marker other than "+" or "-" reads as None, matching what Marker writes back.
        var fold = opener.Groups[2].Value switch
        {
            "+" => CalloutFold.Open,
            "-" => CalloutFold.Collapsed,
            _ => CalloutFold.None,
        };

        // To is one past the last body line, the index of the first line outside the quote or
        // lines.Count; FindCallouts relies on this to resume at To.
        return new Callout(opener.Groups[1].Value, fold, JsText.Trim(opener.Groups[3].Value), body, index, i);
    }

    /// <summary>The lines that write a callout, each carrying the ">" it needs: the opener, then the body quoted in turn.</summary>
    public static IReadOnlyList<string> CalloutLines(string kind, CalloutFold fold, string title, string text)
    {
        var head = JsText.Trim(title);
        // The space before the title is written only when there is a title, so an untitled callout
        // reads back with an empty title.
        var opener = $"> [!{kind}]{fold.Marker()}{(head != "" ? " " + head : "")}";

        // Splitting on '\n' means an empty text still writes one bare ">" line; TrimEnd keeps a
        // blank body line as ">" with no trailing space, which is how it reads back.
        return [opener, .. text.Split('\n').Select(line => JsText.TrimEnd("> " + line))];
    }

    /// <summary>A callout's body, its bare ">" lines keeping the blank line a paragraph break needs.</summary>
    public static string CalloutText(Callout callout) => JsText.Trim(string.Join('\n', callout.Lines));
}
