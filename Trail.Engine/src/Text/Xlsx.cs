/*
 * Reads and writes .xlsx packages directly as zip entries of SpreadsheetML XML, keeping cell
 * values only. Read opens the workbook part and maps each sheet's relationship id to its part. It
 * resolves shared strings and fills gaps, so that positions in the returned lists match the
 * sheet's own rows and columns. Write builds the minimum package: content types, package and
 * workbook relationships, the workbook, and one part per sheet, with sheets and relationship ids
 * numbered in step. Text and Date turn a read cell into trimmed text or an ISO day for callers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Trail.Engine.Text;

/// <summary>
/// Excel workbooks (.xlsx) as plain sheets of cells: each sheet its name and its rows, each cell a
/// string, a number (double), a bool or null. Only values are read and written, no styles.
/// </summary>
public static class Xlsx
{
    /// <summary>
    /// Element lookups and written elements must carry these namespaces to match the package's XML.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Every sheet of a workbook, in workbook order; a row left out of the file reads as an empty row.</summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> Read(Stream stream)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        // Only the workbook part is required; missing relationships, shared strings or sheet parts
        // read as empty.
        var workbook = Load(zip, "xl/workbook.xml") ?? throw new InvalidDataException("The file holds no workbook.");
        var targets = (Load(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(PackageRel + "Relationship") ?? [])
            .ToDictionary(r => (string?)r.Attribute("Id") ?? "", r => (string?)r.Attribute("Target") ?? "");
        // Shared strings are kept in file order, since string cells refer to them by index.
        var shared = (Load(zip, "xl/sharedStrings.xml")?.Root?.Elements(Main + "si") ?? [])
            .Select(TextOf).ToList();

        var sheets = new List<(string, IReadOnlyList<IReadOnlyList<object?>>)>();
        foreach (var sheet in workbook.Root?.Element(Main + "sheets")?.Elements(Main + "sheet") ?? [])
        {
            var name = (string?)sheet.Attribute("name") ?? "";
            var target = targets.GetValueOrDefault((string?)sheet.Attribute(Rel + "id") ?? "") ?? "";
            // A target is relative to xl/, or absolute from the package root.
            var path = target.StartsWith('/') ? target[1..] : "xl/" + target;
            var document = Load(zip, path);
            // A sheet whose part is absent still appears, with no rows, so sheet order and count
            // match the workbook.
            sheets.Add((name, document is null ? [] : RowsOf(document, shared)));
        }
        return sheets;
    }

    private static IReadOnlyList<IReadOnlyList<object?>> RowsOf(XDocument sheet, IReadOnlyList<string> shared)
    {
        var rows = new List<IReadOnlyList<object?>>();
        // Rows are appended in file order. When a row's r attribute parses, the list is padded so
        // row n lands at index n-1; a first row with r=3, for example, is preceded by two empty
        // rows.
        foreach (var row in sheet.Root?.Element(Main + "sheetData")?.Elements(Main + "row") ?? [])
        {
            // A row number past the next one means rows were left out as empty.
            if (int.TryParse((string?)row.Attribute("r"), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                while (rows.Count < number - 1) rows.Add([]);
            var cells = new List<object?>();
            foreach (var cell in row.Elements(Main + "c"))
            {
                // A cell without a usable reference goes in the next position. Missing cells
                // before it are filled with null, and a reference to a position already filled
                // overwrites it.
                var column = ColumnOf((string?)cell.Attribute("r")) ?? cells.Count;
                while (cells.Count < column) cells.Add(null);
                var value = ValueOf(cell, shared);
                if (column < cells.Count) cells[column] = value;
                else cells.Add(value);
            }
            // No trailing nulls are added, so rows can differ in length.
            rows.Add(cells);
        }
        return rows;
    }

    private static object? ValueOf(XElement cell, IReadOnlyList<string> shared)
    {
        var raw = (string?)cell.Element(Main + "v");
        // The t attribute chooses the value: s indexes the shared strings, inlineStr carries its
        // own text, str is returned as its raw text, b is 1 or 0, e reads as null, and no type
        // means a number, which includes date serials.
        switch ((string?)cell.Attribute("t"))
        {
            case "s":
                // An index that is not a non-negative integer, or lies past the table, reads as
                // null.
                return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var index) && index < shared.Count ? shared[index] : null;
            case "inlineStr":
                return cell.Element(Main + "is") is { } inline ? TextOf(inline) : null;
            case "str":
                return raw;
            case "b":
                return raw == "1";
            case "e":
                return null;
            default:
                // A missing or unparsable value gives null.
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
        }
    }

    /// <summary>The text of a string item: its runs joined.</summary>
    private static string TextOf(XElement item) => string.Concat(item.Descendants(Main + "t").Select(t => t.Value));

    /// <summary>The zero-based column of a reference such as "C7"; null without one.</summary>
    private static int? ColumnOf(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var column = 0;
        // Leading letters are read in base 26 with A as 1, so C gives 3 and AA gives 27.
        // Subtracting one makes the result zero-based, so C7 gives 2. A reference with no leading
        // letters gives null.
        foreach (var c in reference.TakeWhile(char.IsAsciiLetter))
            column = column * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        return column == 0 ? null : column - 1;
    }

    private static XDocument? Load(ZipArchive zip, string path)
    {
        // A part absent from the archive reads as null rather than throwing.
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>A cell as trimmed text; null for a blank cell. Numbers are written invariant.</summary>
    public static string? Text(object? cell)
    {
        // Doubles use the round-trip format, so the text parses back to the same double; other
        // formattable values are written invariant.
        var text = cell switch
        {
            null => null,
            string s => s,
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            bool b => b ? "TRUE" : "FALSE",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => cell.ToString(),
        };
        text = text?.Trim();
        // Whitespace-only text counts as blank.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>A cell as a day, yyyy-MM-dd: a date serial number, or text that starts with an ISO date; null otherwise.</summary>
    public static string? Date(object? cell)
    {
        // A positive serial below the bound converts through FromOADate, and the time of day is
        // dropped.
        if (cell is double serial)
            return serial > 0 && serial < 2_958_466
                ? DateTime.FromOADate(serial).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
        if (cell is DateTime time) return time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var text = Text(cell);
        // The text needs at least ten characters whose first ten form yyyy-MM-dd; anything after
        // them is ignored.
        return text is { Length: >= 10 }
               && DateOnly.TryParseExact(text[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>A workbook of the given sheets: strings as inline text, numbers as numbers, bools as bools, null as no cell.</summary>
    public static byte[] Write(IEnumerable<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> sheets)
    {
        // Materialised once, because the sheets are enumerated several times below and each
        // sheet's index fixes its part name and relationship id.
        var list = sheets.ToList();
        using var memory = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory is written;
        // leaveOpen keeps the memory stream readable after that.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Content types: defaults by extension, plus overrides for the workbook and for each
            // sheet part by path.
            Entry(zip, "[Content_Types].xml", new XDocument(new XElement(XName.Get("Types", "http://schemas.openxmlformats.org/package/2006/content-types"),
                Default("rels", "application/vnd.openxmlformats-package.relationships+xml"),
                Default("xml", "application/xml"),
                Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                list.Select((_, i) => Override($"/xl/worksheets/sheet{i + 1}.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
            Entry(zip, "_rels/.rels", new XDocument(new XElement(PackageRel + "Relationships",
                Relationship("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml"))));
            // Sheet i is named through SheetName and bound to its part by rId{i+1}, the same id
            // that the workbook relationships below point at worksheets/sheet{i+1}.xml.
            Entry(zip, "xl/workbook.xml", new XDocument(new XElement(Main + "workbook",
                new XAttribute(XNamespace.Xmlns + "r", Rel),
                new XElement(Main + "sheets", list.Select((sheet, i) => new XElement(Main + "sheet",
                    new XAttribute("name", SheetName(sheet.Name, i)),
                    new XAttribute("sheetId", i + 1),
                    new XAttribute(Rel + "id", $"rId{i + 1}")))))));
            Entry(zip, "xl/_rels/workbook.xml.rels", new XDocument(new XElement(PackageRel + "Relationships",
                list.Select((_, i) => Relationship($"rId{i + 1}",
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", $"worksheets/sheet{i + 1}.xml")))));
            // Each row carries its one-based r and each cell a reference such as A1. Null values
            // produce no element, so blank cells are left out rather than written empty.
            for (var i = 0; i < list.Count; i++)
                Entry(zip, $"xl/worksheets/sheet{i + 1}.xml", new XDocument(new XElement(Main + "worksheet",
                    new XElement(Main + "sheetData", list[i].Rows.Select((row, r) => new XElement(Main + "row",
                        new XAttribute("r", r + 1),
                        row.Select((value, c) => CellOf(value, Reference(c, r + 1))).OfType<XElement>()))))));
        }
        return memory.ToArray();

        static XElement Default(string extension, string type) => new(XName.Get("Default", "http://schemas.openxmlformats.org/package/2006/content-types"),
            new XAttribute("Extension", extension), new XAttribute("ContentType", type));
        static XElement Override(string part, string type) => new(XName.Get("Override", "http://schemas.openxmlformats.org/package/2006/content-types"),
            new XAttribute("PartName", part), new XAttribute("ContentType", type));
        static XElement Relationship(string id, string type, string target) => new(PackageRel + "Relationship",
            new XAttribute("Id", id), new XAttribute("Type", type), new XAttribute("Target", target));
    }

    /// <summary>
    /// Numeric types are written untyped, in invariant form. Everything else becomes inline text,
    /// with xml:space preserve keeping its spaces, and a value whose text is blank is written as
    /// empty text.
    /// </summary>
    private static XElement? CellOf(object? value, string reference) => value switch
    {
        null => null,
        bool b => new XElement(Main + "c", new XAttribute("r", reference), new XAttribute("t", "b"), new XElement(Main + "v", b ? "1" : "0")),
        double or float or decimal or int or long or short or byte => new XElement(Main + "c", new XAttribute("r", reference),
            new XElement(Main + "v", ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture))),
        _ => new XElement(Main + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"),
            new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(Text(value) is null ? "" : value.ToString()!)))),
    };

    /// <summary>Text without the control characters XML cannot carry.</summary>
    private static string Clean(string text) => new(text.Where(c => XmlConvert.IsXmlChar(c)).ToArray());

    /// <summary>A sheet name Excel takes: at most 31 characters, none of []:*?/\, never empty.</summary>
    private static string SheetName(string name, int index)
    {
        // Forbidden characters are dropped, the rest trimmed and cut to 31 characters, so Q1/Q2
        // becomes Q1Q2. An empty result falls back to Sheet plus the one-based index.
        var clean = new string(name.Where(c => c is not ('[' or ']' or ':' or '*' or '?' or '/' or '\\')).ToArray()).Trim();
        if (clean.Length > 31) clean = clean[..31];
        return clean.Length == 0 ? $"Sheet{index + 1}" : clean;
    }

    private static string Reference(int column, int row)
    {
        var letters = new StringBuilder();
        // Bijective base 26, built from the right. Column 0 gives A and 25 gives Z. Column 26
        // gives c = 27: (27-1)%26 = 0 yields A, then c = 1 yields another A, making AA.
        for (var c = column + 1; c > 0; c = (c - 1) / 26)
            letters.Insert(0, (char)('A' + (c - 1) % 26));
        return letters.ToString() + row.ToString(CultureInfo.InvariantCulture);
    }

    private static void Entry(ZipArchive zip, string path, XDocument document)
    {
        // DisableFormatting saves the document without indentation.
        using var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
        document.Save(stream, SaveOptions.DisableFormatting);
    }
}
