/*
 * Reads, writes and removes a summary callout in a note body that is split on '\n'.
 * FindSummaryBlock takes the summary-kind callout reported by Callouts.FindCallout and extends its
 * range upward to a `---` line, but only when blank lines alone come before that line. WithSummary
 * uses that range in one of three ways: it deletes the whole block, rewrites only the callout
 * lines, or inserts a new `---` plus callout at the top. From and To act as half-open line
 * indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Engine;

namespace Trail.Engine.Text;

/// A summary callout, owned by a `---` line when that line follows only blank lines
/// up to the document start.
public sealed record SummaryBlock(int From, int To, string Text, Callout Callout)
{
    public const string SummaryCallout = "SUMMARY";

    public static IReadOnlyList<string> SummaryBlockLines(string text)
    {
        return [
            "---",
            "",
            .. Callouts.CalloutLines(SummaryCallout, CalloutFold.Open, "", JsText.Trim(text)),
        ];
    }

    /// <summary>
    /// Blank text yields "" rather than a block with an empty callout.
    /// </summary>
    public static string SummaryBody(string text) =>
        JsText.Trim(text) == "" ? "" : string.Join('\n', SummaryBlockLines(text));

    public static SummaryBlock? FindSummaryBlock(IReadOnlyList<string> lines)
    {
        var summary = Callouts.FindCallout(lines, SummaryCallout);
        if (summary is null)
        {
            return null;
        }

        // Walks upward from the line just above the callout past blank lines, so start lands on
        // the nearest non-blank line, or -1.
        var start = summary.From - 1;
        while (start >= 0 && JsText.Trim(lines[start]) == "")
        {
            start--;
        }

        var owned = start >= 0
            && JsText.Trim(lines[start]) == "---"
            && lines.Take(start).All(line => JsText.Trim(line) == "");
        return new SummaryBlock(owned ? start : summary.From, summary.To, Callouts.CalloutText(summary), summary);
    }

    public static string ReadSummary(string body) =>
        FindSummaryBlock(body.Split('\n'))?.Text ?? "";

    /// <summary>
    /// Counts every summary-kind callout, not only the one FindSummaryBlock picks.
    /// </summary>
    public static int CountSummaries(string body) =>
        Callouts.FindCallouts(body.Split('\n'), SummaryCallout).Count;

    public static string WithSummary(string body, string text)
    {
        var lines = body.Split('\n');
        SummaryBlock? existing = FindSummaryBlock(lines);

        // Blank text removes the block, and any leading blank lines left behind collapse to one.
        if (JsText.Trim(text) == "")
        {
            return existing is null
                ? body
                : string.Join('\n', OpenWithOneBlank([.. lines[..existing.From], .. lines[existing.To..]]));
        }

        // Only the callout lines are regenerated, keeping its kind, fold and title, so an owning
        // `---` and the lines around it stay untouched.
        if (existing is not null)
        {
            var summary = existing.Callout;
            return string.Join('\n', [
                .. lines[..summary.From],
                .. Callouts.CalloutLines(summary.Kind, summary.Fold, summary.Title, text),
                .. lines[summary.To..],
            ]);
        }

        // With no summary yet, the body's leading blank lines are dropped. For example, "Hello"
        // becomes "", "---", "", callout lines, "", "Hello".
        var linesToInsert = SummaryBlockLines(text);
        var firstEnd = Array.FindIndex(lines, line => JsText.Trim(line) != "");
        string[] rest = firstEnd == -1 ? [] : lines[firstEnd..];
        string[] trailing = rest.Length == 0 ? [""] : ["", .. rest];
        return string.Join('\n', ["", .. linesToInsert, .. trailing]);
    }

    /// <summary>
    /// Drops leading blank lines and puts back exactly one; an empty or all-blank list becomes a
    /// single blank line.
    /// </summary>
    private static IReadOnlyList<string> OpenWithOneBlank(IReadOnlyList<string> lines)
    {
        var firstEnd = -1;
        for (var index = 0; index < lines.Count; index++)
        {
            if (JsText.Trim(lines[index]) != "")
            {
                firstEnd = index;
                break;
            }
        }

        return firstEnd == -1 ? [""] : ["", .. lines.Skip(firstEnd)];
    }
}
