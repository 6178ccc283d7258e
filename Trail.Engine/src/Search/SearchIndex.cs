using System.Globalization;
using System.Text.RegularExpressions;
using Trail.Engine.Text;

namespace Trail.Engine.Search;

/// <summary>A searchable thing named to a sync device: a note, a stretch of a note's writing, a ladder, a stream or a dated plan. The index holds these and searches them; where each comes from is the host's to say.</summary>
/// <param name="Title">What a device shows: a note's title, a ladder's.</param>
/// <param name="Detail">Why it was found: the writing around it for a find inside a note.</param>
/// <param name="Target">What opening it means on a device.</param>
/// <param name="Key">The note's "group/title" relative path, the ladder's or stream's title, or a dated plan's yyyy-MM-dd: what the device sends back to open it.</param>
/// <param name="Text">The plain body the index searches. Blank for an item that carries no body.</param>
public record SearchItem(string Title, string Detail, SearchTarget Target, string Key, string Text = "");

/// <summary>The ranked find. A title match outranks a match inside a body, among title matches one at the title's start first and then the shorter title, and everything caps at the limit.</summary>
public sealed partial class SearchIndex
{
    /// <summary>Accent- and case-insensitive comparison.</summary>
    private const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>
    /// The invariant culture keeps matching the same whatever culture the host runs under.
    /// </summary>
    private static readonly CompareInfo Compare = CultureInfo.InvariantCulture.CompareInfo;

    private readonly IReadOnlyList<SearchItem> _items;

    /// <summary>The query length from which bodies are searched too.</summary>
    public const int TextFrom = 3;

    /// <summary>
    /// Copies the items once, so later changes to the source sequence never change what the index
    /// holds.
    /// </summary>
    public SearchIndex(IEnumerable<SearchItem> items) => _items = [.. items];

    public int Count => _items.Count;

    /// <summary>The item a target names, or null when nothing is there by that name. Anything from a "#" or "^" on is set aside, a trailing ".md" is dropped and only the last path segment is kept; the title is then matched case-folded, and a yyyy-MM-dd date with no such title opens a dated plan.</summary>
    public SearchItem Resolve(string target)
    {
        // Anchors and block references are cut first, so "Group/Plan#Heading^x" becomes
        // "Group/Plan". An empty or all-blank target ends up as an empty key and returns null.
        var key = target.Split('#')[0].Split('^')[0].Trim();

        if (key.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "Group/Plan.md" becomes "Group/Plan" here and then "Plan" below.
            key = key[..^3];
        }

        var slash = key.LastIndexOf('/');

        if (slash >= 0)
        {
            key = key[(slash + 1)..];
        }

        if (key.Length == 0)
        {
            return null;
        }

        // Titles are compared case-folded. When several items share a folded title, the first one
        // in index order wins.
        var wanted = CaseFold.Fold(key);
        var hit = _items.FirstOrDefault(item => CaseFold.Fold(item.Title) == wanted);

        if (hit is not null)
        {
            return hit;
        }

        // A date opens a plan only when no title matches it. The made-up item has a null Detail
        // and the date as both title and key.
        return DateOnly.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? new SearchItem(key, null, SearchTarget.Plan, key) : null;
    }

    /// <summary>The items that match a query, a title match first, the shorter title next among them, at most the limit. Three characters of query are needed before a body is searched at all; an item without a body is only found by its title.</summary>
    public IReadOnlyList<SearchItem> Find(string query, int limit = 40)
    {
        var wanted = query.Trim();

        if (wanted.Length == 0)
        {
            return [];
        }

        // Ranking order: a match at the title's start first, then the shorter title, then by name.
        // For the query "pl", "Plan" (match at 0) comes before "Template" (match at 5).
        var titled = _items
            .Select(item => (Item: item, At: Compare.IndexOf(item.Title, wanted, Loose)))
            .Where(hit => hit.At >= 0)
            .OrderBy(hit => hit.At == 0 ? 0 : 1)
            .ThenBy(hit => hit.Item.Title.Length)
            .ThenBy(hit => hit.Item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit)
            .Select(hit => hit.Item)
            .ToList();

        // Bodies are never scanned for one- or two-character queries, or once title matches alone
        // fill the limit.
        if (wanted.Length < TextFrom || titled.Count >= limit)
        {
            return titled;
        }

        // Contains uses record equality, so any item equal to a title hit is left out of the body
        // matches. Plans rank after everything else, and notes rank by key in descending order.
        var inText = _items
            .Where(item => item.Text.Length > 0 && !titled.Contains(item))
            .Select(item => (Item: item, At: Compare.IndexOf(item.Text, wanted, Loose)))
            .Where(hit => hit.At >= 0)
            .OrderBy(hit => hit.Item.Target == SearchTarget.Plan ? 1 : 0)
            .ThenByDescending(hit => hit.Item.Target == SearchTarget.Note ? hit.Item.Key : "")
            .ThenBy(hit => hit.Item.Title, StringComparer.CurrentCultureIgnoreCase)
            .Take(limit - titled.Count)
            .Select(hit => hit.Item with { Detail = Around(hit.Item.Text, hit.At, wanted.Length) });

        var results = new List<SearchItem>();
        results.AddRange(titled);
        results.AddRange(inText);

        return results;
    }

    /// <summary>A find's detail: the characters the query is at, with up to forty before it and eighty after. Whole words: the window starts where a word does and ends where one does, line breaks, tabs and runs of spaces become one space, plus an ellipsis for any edge that isn't the body's edge.</summary>
    public static string Around(string text, int at, int length, int before = 40, int after = 80)
    {
        // For example, with at = 100 and length = 5, the window starts as 60..185 before it is
        // trimmed to whole words.
        var from = Math.Max(0, at - before);
        var to = Math.Min(text.Length, at + length + after);

        if (from > 0)
        {
            // Up to a word before the window.
            var space = text.IndexOf(' ', from, at - from);

            if (space >= 0)
            {
                from = space + 1;
            }
        }

        if (to < text.Length)
        {
            // The search looks back only over the part after the match, so the end never moves
            // into the match.
            var space = text.LastIndexOf(' ', to - 1, to - at - length);

            if (space >= 0)
            {
                // The space itself is left out of the window, so the ellipsis follows a word
                // directly.
                to = space;
            }
        }

        // One line for the whole window.
        return (from > 0 ? "\u2026" : "") + string.Join(' ', text[from..to].Split(['\n', '\r', '\t', ' '], StringSplitOptions.RemoveEmptyEntries)) + (to < text.Length ? "\u2026" : "");
    }

    /// <summary>A note's writing as a find reads it: wikilinks shown by their displayed names, then the marks "**", "__", "`" and "==" dropped and the line marks (headings, block quotes, list and task marks) at a line's start. Empty for a note with nothing in it.</summary>
    public static string Searchable(string markdown)
    {
        if (markdown.Length == 0)
        {
            return "";
        }

        // Wikilinks are rendered before the marks are removed, so a link's displayed name is what
        // gets searched.
        var shown = Wikilinks.DisplayWikilinks(markdown);

        return MarkdownMarks().Replace(shown, "");
    }

    // The line marks set aside: the heading's run of hashes, the block quote's, a task's "- [ ]" or "- [x]", the list's bullet and the numbered list's number; then the inline marks.
    [GeneratedRegex("""(?m)^\s*(#{1,6}\s+|>\s?|[-*+]\s+\[[ xX-]\]\s+|[-*+]\s+|\d+\.\s+)|\*\*|__|`+|==""")]
    private static partial Regex MarkdownMarks();

}
