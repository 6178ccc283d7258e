/*
 * Reads a markdown notices document embedded in the assembly and splits its pipe tables into
 * component rows, grouped by the "## " heading above each table. Parse builds that section map,
 * and the lazy Shipped list runs it once to expose only the shipped sections through Components.
 * RowOf maps a package id to a row, trying an exact match first and the longest wildcard prefix
 * after that. Text and Reflowed read licence texts from the same resources and join their lines so
 * they wrap to a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TrailApp.Services;

public sealed record ThirdPartyComponent(
    string Name,
    IReadOnlyList<string> Packages,
    string Version,
    string Licence,
    string Copyright,
    string TextPath,
    string UsedFor);

/// <summary>
/// The third-party notices of the application. Components shipped are
/// delivered as embedded resources so an installed build does not depend on
/// finding the repository checkout.
/// </summary>
public static class ThirdParty
{
    public const string NotShippedSection = "Not shipped";
    private const string ResourcePrefix = "notices/";
    public static readonly string[] ShippedSections = ["Components", "Fonts"];
    public static IReadOnlyList<ThirdPartyComponent> Components => Shipped.Value;

    /// <summary>
    /// This runs once, on the first read of Components; if the notices resource is missing it
    /// parses an empty string and yields no rows instead of throwing.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ThirdPartyComponent>> Shipped = new(() =>
    {
        var all = Parse(Resource("THIRD-PARTY-NOTICES.md") ?? "");
        return ShippedSections
            .SelectMany(section => all.TryGetValue(section, out var rows) ? rows : [])
            .ToList();
    });

    public static string? Text(string path) => Resource(path);

    /// <summary>Joins the lines of each paragraph so the text wraps to the
    /// window; paragraph breaks stay.</summary>
    public static string Reflowed(string text)
        => string.Join("\n\n", text
            .Replace("\r", "")
            .Split("\n\n")
            .Select(paragraph => string.Join(" ", paragraph
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)))
            .Where(paragraph => paragraph.Length > 0));

    public static Dictionary<string, List<ThirdPartyComponent>> Parse(string markdown)
    {
        var rows = new Dictionary<string, List<ThirdPartyComponent>>(StringComparer.Ordinal);
        var section = "";
        // This is true after a heading or any non-table line, so the first pipe row of every table
        // is taken as its header and skipped.
        var expectingHeader = true;

        foreach (var rawLine in markdown.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                section = line[3..].Trim();
                expectingHeader = true;
                continue;
            }
            if (!line.StartsWith('|'))
            {
                expectingHeader = true;
                continue;
            }

            // The outer pipes are stripped before splitting, and backticks are removed from each
            // cell, so "| `A` | b |" gives the cells "A" and "b".
            var cells = line.Trim().Trim('|').Split('|').Select(cell => cell.Trim().Replace("`", "")).ToArray();
            // Skips the header row as well as the separator row made only of dashes and colons,
            // such as "---" or ":--:".
            if (expectingHeader || cells.All(cell => cell.Length > 0 && cell.All(c => c == '-' || c == ':')))
            {
                expectingHeader = false;
                continue;
            }

            ThirdPartyComponent? row = cells.Length switch
            {
                5 => new ThirdPartyComponent(cells[0], PackagesOf(cells[1]), cells[2], cells[3], "", "", cells[4]),
                7 => new ThirdPartyComponent(cells[0], PackagesOf(cells[1]), cells[2], cells[3], cells[4], cells[5], cells[6]),
                _ => null,
            };
            if (row is not null)
            {
                // Rows that come before any heading are filed under the empty section name.
                if (!rows.TryGetValue(section, out var bucket))
                {
                    rows[section] = bucket = [];
                }
                bucket.Add(row);
            }
        }
        return rows;
    }

    /// <summary>The package ids listed in a cell; none when the cell starts
    /// with "none".</summary>
    public static IReadOnlyList<string> PackagesOf(string cell)
        => cell.StartsWith("none", StringComparison.OrdinalIgnoreCase)
            ? []
            : cell.Split(',').Select(id => id.Trim()).Where(id => id.Length > 0).ToList();

    /// <summary>The row that lists the package, else the row whose wildcard
    /// prefix matches it the longest.</summary>
    public static ThirdPartyComponent? RowOf(string package, IEnumerable<ThirdPartyComponent> rows)
    {
        var components = rows.ToList();
        // An exact match always wins. Otherwise, for "Foo.Bar.Baz" with rows listing "Foo.*" and
        // "Foo.Bar.*", the prefix "Foo.Bar." is longer, so that row is chosen. The stable ordering
        // keeps the earlier row when two prefixes have the same length.
        return components.FirstOrDefault(row => row.Packages.Any(id => string.Equals(id, package, StringComparison.OrdinalIgnoreCase)))
               ?? components
                   .SelectMany(row => row.Packages.Where(id => id.EndsWith('*')).Select(id => (row, prefix: id[..^1])))
                   .Where(pair => package.StartsWith(pair.prefix, StringComparison.OrdinalIgnoreCase))
                   .OrderByDescending(pair => pair.prefix.Length)
                   .Select(pair => pair.row)
                   .FirstOrDefault();
    }

    private static string? Resource(string path)
    {
        // Resource names use forward slashes after the notices/ prefix, so backslashes in the path
        // are swapped before the lookup; an unknown name returns null.
        using var stream = typeof(ThirdParty).Assembly.GetManifestResourceStream(ResourcePrefix + path.Replace('\\', '/'));
        if (stream is null)
        {
            return null;
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
