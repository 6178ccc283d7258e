using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Trail.Engine.Text;

/// <summary>
/// One item of a prose list block — text (wikilinks rendered for display) plus whether
/// it is ordered, and its own nested items.
/// </summary>
public sealed record ProseListItem(string Text, bool Ordered, IReadOnlyList<ProseListItem> Items);

/// <summary>
/// One block of a parsed prose body, serialized with "kind" as the discriminator.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ProseParagraph), "paragraph")]
[JsonDerivedType(typeof(ProseList), "list")]
public abstract record ProseBlock;

/// <summary>A paragraph of prose.</summary>
public sealed record ProseParagraph(string Text) : ProseBlock;

/// <summary>A list block with its nested items.</summary>
public sealed record ProseList(IReadOnlyList<ProseListItem> Items) : ProseBlock;

/// <summary>
/// The prose block parser: blank lines split paragraphs, contiguous list-item lines
/// form list blocks.
/// </summary>
public static partial class Prose
{
    /// <summary>
    /// JS `\s`, so NBSP and the Unicode spaces count as indentation and as separators.
    /// </summary>
    private const string Space = "[" + JsText.SpaceClass + "]";

    // Tab counts four columns, any other indentation character one; a bullet with
    // nothing after it still reads as a bullet (the group may be empty). Anchored at
    // the true end of the line with `\z`.
    [GeneratedRegex("^(" + Space + @"*)[-*+](?:" + Space + @"+(" + JsText.DotClass + @"*))?\z")]
    private static partial Regex Bullet();

    [GeneratedRegex("^(" + Space + @"*)[0-9]+[.)](?:" + Space + @"+(" + JsText.DotClass + @"*))?\z")]
    private static partial Regex Numbered();

    /// <summary>The first item speaks for the whole list.</summary>
    public static bool ListIsOrdered(IReadOnlyList<ProseListItem> items) => items.Count > 0 && items[0].Ordered;

    /// <summary>Groups contiguous list-item lines into one list block and nests them by
    /// indentation; a plain line closes the list, and a blank line closes both the
    /// paragraph and the list.</summary>
    public static IReadOnlyList<ProseBlock> Blocks(string text)
    {
        var blocks = new List<ProseBlock>();
        var paragraph = new List<string>();
        var list = new List<ListLine>();

        void CloseParagraph()
        {
            var block = JsText.Trim(string.Join('\n', paragraph));
            if (block != "")
            {
                blocks.Add(new ProseParagraph(Wikilinks.DisplayWikilinks(block)));
            }

            paragraph.Clear();
        }

        void CloseList()
        {
            var items = Nest(list);
            if (items.Count > 0)
            {
                blocks.Add(new ProseList(items));
            }

            list.Clear();
        }

        foreach (var line in text.Split('\n'))
        {
            // A line that is whitespace by JS rules is blank and ends both the paragraph and the
            // list.
            if (JsText.Trim(line) == "")
            {
                CloseParagraph();
                CloseList();
                continue;
            }

            // An item line ends the paragraph above it, so a list needs no blank line before it.
            if (ListLineOf(line) is { } item)
            {
                CloseParagraph();
                list.Add(item);
                continue;
            }

            CloseList();
            paragraph.Add(line);
        }

        CloseParagraph();
        CloseList();
        return blocks;
    }

    private readonly record struct ListLine(int Indent, bool Ordered, string Text);

    private static ListLine? ListLineOf(string line)
    {
        // Numbered is tried first, and Ordered comes from whether it matched.
        var numbered = Numbered().Match(line);
        var match = numbered.Success ? numbered : Bullet().Match(line);
        return match.Success
            ? new ListLine(IndentWidth(match.Groups[1].Value), numbered.Success, JsText.Trim(match.Groups[2].Value))
            : null;
    }

    /// <summary>
    /// For example, a tab followed by two spaces gives width 6.
    /// </summary>
    private static int IndentWidth(string leading) =>
        leading.Sum(c => c == '\t' ? 4 : 1);

    // A line deeper than the open bullet becomes its child — no fixed step. Open bullets
    // at or deeper than the line are popped first, so a shallower line returns to its
    // level, and an indented line with no open bullet becomes a top-level item. An empty
    // bullet adds no item and skips the lines nested deeper under it.
    private static IReadOnlyList<ProseListItem> Nest(IReadOnlyList<ListLine> lines)
    {
        var roots = new List<ProseListItem>();
        // The -1 root entry is never popped, because the loop stops at one entry, so every item
        // has a parent list.
        var stack = new List<(int Indent, List<ProseListItem> Items)> { (-1, roots) };
        int? blank = null;
        foreach (var line in lines)
        {
            // After an empty bullet, deeper lines are skipped until one at or above its indent
            // returns.
            if (blank is int withheld)
            {
                if (line.Indent <= withheld)
                {
                    blank = null;
                }
                else
                {
                    continue;
                }
            }

            // For example, with indents 0, 4 and 2, the 2-line pops the 4-entry and becomes a
            // second child of the 0-item.
            while (stack.Count > 1 && line.Indent <= stack[^1].Indent)
            {
                stack.RemoveAt(stack.Count - 1);
            }

            if (line.Text == "")
            {
                blank = line.Indent;
                continue;
            }

            var children = new List<ProseListItem>();
            var item = new ProseListItem(Wikilinks.DisplayWikilinks(line.Text), line.Ordered, children);
            stack[^1].Items.Add(item);
            // The item's indent is pushed so that deeper lines nest under it.
            stack.Add((line.Indent, children));
        }

        return roots;
    }
}
