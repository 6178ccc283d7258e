using System.Text.RegularExpressions;

namespace Trail.Engine.Text;

/// <summary>
/// The stored body of a summarize artifact: the summary heading's own block is dropped,
/// as are headings that only announce placed blocks and plugin fenced blocks; other
/// fenced code is kept whole, and leading / trailing blank and rule lines are trimmed.
/// </summary>
public static partial class OwnText
{
    // Capture group 1 is the opening run; the closing one must be a run of the same
    // character at least as long.
    [GeneratedRegex(@"^[ \t]*(`{3,}|~{3,})[ \t]*([^\s`]*)")]
    private static partial Regex Fence();

    [GeneratedRegex(@"^[ \t]*([-*_])([ \t]*\1){2,}[ \t]*$")]
    private static partial Regex Rule();

    public static string Of(string body) => Of(body, []);

    // `taken` is the line ranges of the artifact's own placed blocks: a heading above one
    // of them, with nothing else under it, is the host announcing that block and is
    // dropped together with the block's lines.
    public static string Of(string body, IReadOnlyCollection<(int From, int To)> taken)
    {
        // CRLF is folded before splitting on LF. A lone CR stays in the line and is stripped when
        // the line is copied out.
        var lines = body.Replace("\r\n", "\n").Split('\n').ToList();

        // Taken ranges index the body's original lines, so they are applied before the summary
        // block removal shifts any positions.
        if (taken.Count > 0)
        {
            lines = WithoutTaken(lines, taken);
        }

        // The summary heading's own block is removed.
        var summaryBlock = SummaryBlock.FindSummaryBlock(lines);
        if (summaryBlock != null)
        {
            // To is exclusive, so To - From lines are removed.
            lines.RemoveRange(summaryBlock.From, summaryBlock.To - summaryBlock.From);
        }

        var kept = new List<string>();
        for (var index = 0; index < lines.Count; index++)
        {
            var fence = Fence().Match(lines[index]);
            // A plugin block is dropped along with its fence lines. An unclosed plugin fence drops
            // everything to the end of the body.
            if (fence.Success && IsPluginBlock(fence.Groups[2].Value))
            {
                index = EndOfFence(lines, index, fence.Groups[1].Value);
                continue;
            }

            if (fence.Success)
            {
                // Other fenced blocks are copied as a unit, so lines inside them are never tested
                // as plugin fence openers.
                var until = EndOfFence(lines, index, fence.Groups[1].Value);
                kept.AddRange(lines.Skip(index).Take(until - index + 1));
                index = until;
                continue;
            }

            kept.Add(lines[index]);
        }

        var first = 0;
        // Leading and trailing blank or rule lines are trimmed. Rule lines between kept content
        // stay.
        while (first < kept.Count && IsSpace(kept[first]))
        {
            first++;
        }

        var end = kept.Count;
        while (end > first && IsSpace(kept[end - 1]))
        {
            end--;
        }

        var reduced = new List<string>();
        foreach (var line in kept.Skip(first).Take(end - first))
        {
            // A run of blank lines collapses to one blank line.
            if (JsText.Trim(line) == "" && reduced.Count > 0 && JsText.Trim(reduced[^1]) == "")
            {
                continue;
            }

            reduced.Add(line.TrimEnd('\r'));
        }

        return string.Join('\n', reduced);
    }

    // A plugin block is recognized by its fence language: one of these prefixes,
    // compared in lower case.
    public static readonly IReadOnlyList<string> PluginBlockPrefixes =
        ["nod-", "noda-", "apt-", "travel-", "culi-"];

    public static bool IsPluginBlock(string language)
    {
        var folded = language.ToLowerInvariant();
        return PluginBlockPrefixes.Any(prefix => folded.StartsWith(prefix, StringComparison.Ordinal));
    }

    // CommonMark ATX heading.
    [GeneratedRegex(@"^(#{1,6})[ \t]")]
    private static partial Regex HeadingLine();

    // A heading that announces a taken block rather than speaking for the model: every
    // non-blank line until the next heading at its own or higher level is taken. One
    // that introduces the model's own text, or one over no block at all, is kept.
    private static List<string> WithoutTaken(
        List<string> lines,
        IReadOnlyCollection<(int From, int To)> taken)
    {
        // Spans are clamped to the body. To is exclusive, and an out-of-range span marks nothing.
        var inTaken = new bool[lines.Count];
        foreach (var span in taken)
        {
            for (
                var at = Math.Max(0, span.From);
                at < Math.Min(lines.Count, span.To);
                at++)
            {
                inTaken[at] = true;
            }
        }

        // Headings are marked in a copy so that inTaken keeps reflecting only the taken spans
        // while later headings are scanned.
        var drop = (bool[])inTaken.Clone();
        for (var index = 0; index < lines.Count; index++)
        {
            var heading = HeadingLine().Match(lines[index]);
            if (!heading.Success)
            {
                continue;
            }

            var level = heading.Groups[1].Length;
            var overBlock = false;
            var overProse = false;
            for (var next = index + 1; next < lines.Count; next++)
            {
                var below = HeadingLine().Match(lines[next]);
                // A deeper heading does not stop the scan. Being non-blank and untaken, it counts
                // as prose and keeps this heading.
                if (below is { Success: true } && below.Groups[1].Length <= level)
                {
                    break;
                }

                if (inTaken[next])
                {
                    overBlock = true;
                }
                else if (JsText.Trim(lines[next]) != "")
                {
                    overProse = true;
                }
            }

            // A heading with no taken line under it is kept, even if nothing else is under it.
            if (overBlock && !overProse)
            {
                drop[index] = true;
            }
        }

        return lines.Where((_, index) => !drop[index]).ToList();
    }

    /// <summary>
    /// For each anchor (a line and the text expected there), walks the body upward from
    /// that line to the nearest line containing the trimmed text. Each match votes for
    /// its lines-above offset; the most-voted offset wins, ties to the smaller one.
    /// Null when no anchor occurs in the body.
    /// </summary>
    public static int? Offset(string body, IEnumerable<(int Line, string Value)> anchors)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var votes = new Dictionary<int, int>();
        foreach (var (commentLine, needle) in anchors)
        {
            var target = needle.Trim();
            if (target.Length == 0)
            {
                continue;
            }

            // Starts from the anchor's line, clamped to the last line. A negative line searches
            // nothing.
            for (var at = Math.Min(commentLine, lines.Length - 1); at >= 0; at--)
            {
                if (!lines[at].Contains(target, StringComparison.Ordinal))
                {
                    continue;
                }

                // For example, an anchor at line 10 whose text is found at line 7 votes for offset
                // 3.
                var above = commentLine - at;
                votes[above] = votes.GetValueOrDefault(above) + 1;
                break;
            }
        }

        // Ranks by count first, then by the smaller offset. For example, votes {3: 2, 1: 2} give
        // 1.
        return votes.Count == 0 ? null : votes.MaxBy(v => (v.Value, -v.Key)).Key;
    }

    private static bool IsSpace(string line) =>
        JsText.Trim(line) == "" || Rule().IsMatch(line);

    private static int EndOfFence(IReadOnlyList<string> lines, int open, string marker)
    {
        for (var index = open + 1; index < lines.Count; index++)
        {
            var closing = lines[index].Trim();
            // For example, an opening ``` closes on ```` but not on `` or ~~~.
            if (closing.Length >= marker.Length)
            {
                // A closing run: at least as long as the opening one, all of its character.
                if (closing.All(c => c == marker[0]))
                {
                    return index;
                }
            }
        }

        // An unclosed fence runs to the last line.
        return lines.Count - 1;
    }
}
