/*
 * Converts the held process arrangement to and from a workbook of five sheets. From turns
 * ProcessData and a note lookup into a ProcessBook, together with counts of what it dropped. Rows
 * lays that book out as named sheets of cells, header row first, and Write hands those sheets to
 * Xlsx for the file's bytes. Read goes the other way: it finds sheets and columns by folded header
 * text in either language, then builds places, groups, processes, links and quick links in that
 * order, listing every row it passes over. A link's step travels as an index into its process's
 * step titles; it is written out as the title and matched back by title.
 */
using Trail.Engine.Text;

namespace Trail.Engine.Processes;

/// <summary>
/// The processes workbook: the places, the groups, the processes with their steps, the links on
/// those steps and the quick links, each on a sheet of its own with a header row in German or
/// English. Written from the held arrangement, read back as a <see cref="ProcessBook"/>.
/// </summary>
public static class ProcessWorkbook
{
    /// <summary>The most text one cell holds.</summary>
    private const int CellLimit = 32767;

    /// <summary>
    /// Every column any sheet may carry; one value stands for the same header on every sheet, so a
    /// sheet's layout is just a list of these.
    /// </summary>
    private enum Column { Name, Kind, Folder, Group, Process, Steps, MaxInputs, MaxOutputs, Hidden, Notes, Step, Side, Title, Place, Path, Url }

    /// <summary>
    /// German and English header for each column. Writing picks one of them; reading accepts
    /// either, compared after CaseFold, so HeaderOf returns the first column it meets whose folded
    /// header matches.
    /// </summary>
    private static readonly IReadOnlyDictionary<Column, (string De, string En)> Headers = new Dictionary<Column, (string, string)>
    {
        [Column.Name] = ("Name", "Name"),
        [Column.Kind] = ("Art", "Kind"),
        [Column.Folder] = ("Ordner", "Folder"),
        [Column.Group] = ("Gruppe", "Group"),
        [Column.Process] = ("Prozess", "Process"),
        [Column.Steps] = ("Schritte", "Steps"),
        [Column.MaxInputs] = ("Eingänge höchstens", "Most inputs"),
        [Column.MaxOutputs] = ("Ausgänge höchstens", "Most outputs"),
        [Column.Hidden] = ("Verborgen", "Hidden"),
        [Column.Notes] = ("Notizen", "Notes"),
        [Column.Step] = ("Schritt", "Step"),
        [Column.Side] = ("Seite", "Side"),
        [Column.Title] = ("Titel", "Title"),
        [Column.Place] = ("Ablage", "Place"),
        [Column.Path] = ("Pfad", "Path"),
        [Column.Url] = ("Adresse", "Address"),
    };

    /// <summary>
    /// Each sheet's names in both languages and its columns in written order. Rows writes each
    /// row's cells in exactly this order, so a change here must match the arrays built in Rows;
    /// Read does not depend on it, since it locates columns by header.
    /// </summary>
    private static readonly IReadOnlyDictionary<BookSheet, (string De, string En, Column[] Columns)> Sheets = new Dictionary<BookSheet, (string, string, Column[])>
    {
        [BookSheet.Places] = ("Ablagen", "Places", [Column.Name, Column.Kind, Column.Folder]),
        [BookSheet.Groups] = ("Gruppen", "Groups", [Column.Group, Column.Steps, Column.MaxInputs, Column.MaxOutputs, Column.Notes]),
        [BookSheet.Processes] = ("Prozesse", "Processes", [Column.Group, Column.Process, Column.Steps, Column.MaxInputs, Column.MaxOutputs, Column.Hidden, Column.Notes]),
        [BookSheet.Links] = ("Verknüpfungen", "Links", [Column.Group, Column.Process, Column.Step, Column.Side, Column.Title, Column.Place, Column.Path, Column.Url, Column.Hidden]),
        [BookSheet.QuickLinks] = ("Schnellzugriffe", "Quick links", [Column.Title, Column.Place, Column.Path, Column.Url]),
    };

    /// <summary>
    /// Read matches a sheet on both names whatever language it was written in.
    /// </summary>
    public static string SheetName(BookSheet sheet, bool german) => german ? Sheets[sheet].De : Sheets[sheet].En;

    // -----------------------------------------------------------------------------
    // From the held arrangement

    /// <summary>
    /// The held arrangement as a book: groups and their processes in their order, each process's
    /// steps and links, the quick links and the places. A process whose group is not held is left
    /// out and counted; so is a note too long for a cell.
    /// </summary>
    public static BookExport From(ProcessData data, IReadOnlyDictionary<Guid, string> notes)
    {
        // Counted by Note whenever it drops a note over CellLimit; the local function writes to
        // this captured variable.
        var tooLong = 0;
        // Places by uid, so TargetOf can turn a link's place reference into that place's name.
        var places = data.Places.ToDictionary(p => p.Uid);
        // Groups by Order, ties broken by title ignoring case in the current culture, and each
        // group's processes likewise. ToList runs the whole query now, so every Note call has
        // happened and tooLong is final before the export is built below.
        var groups = data.Groups.OrderBy(g => g.Order).ThenBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new BookGroup(g.Title, g.Template, Note(g.Uid), [.. data.Processes
                .Where(p => p.Group == g.Uid)
                .OrderBy(p => p.Order).ThenBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(ProcessOf)]))
            .ToList();
        // Processes whose group uid matches no held group never appear in groups above, so they
        // are only counted here.
        var ungrouped = data.Processes.Count(p => data.Groups.All(g => g.Uid != p.Group));
        // Places keep their held order; quick links follow their Order.
        var book = new ProcessBook(
            [.. data.Places.Select(p => new BookPlace(p.Name, p.Kind, p.Folder))],
            groups,
            [.. data.QuickLinks.OrderBy(q => q.Order).Select(q => new BookQuickLink(q.Title, TargetOf(q.Place, q.Path, q.Url)))]);
        return new BookExport(book, ungrouped, tooLong);

        // Steps are ordered by Order, and each link is tied to its step by the step's position in
        // that list. A link on the third step, for example, gets Step 2, which Rows later turns
        // back into that step's title.
        BookProcess ProcessOf(ProcessItem process)
        {
            var steps = data.Steps.Where(s => s.Process == process.Uid).OrderBy(s => s.Order).ToList();
            // Links come step by step, and within a step by their own Order.
            var links = steps.SelectMany((step, index) => data.Links
                .Where(l => l.Step == step.Uid).OrderBy(l => l.Order)
                .Select(l => new BookLink(index, l.Side, l.Title, TargetOf(l.Place, l.Path, l.Url), l.Hidden)));
            return new BookProcess(process.Title, process.MaxInputs, process.MaxOutputs, process.Hidden, Note(process.Uid),
                [.. steps.Select(s => s.Title)], [.. links]);
        }

        // A place uid that is null or not held gives an empty place name; path and url are kept.
        BookTarget TargetOf(Guid? place, string path, string url) =>
            new(place is { } uid && places.TryGetValue(uid, out var held) ? held.Name : "", path, url);

        // A missing note reads as empty. A note longer than CellLimit would not fit in one cell,
        // so it is replaced by empty text and counted rather than cut short.
        string Note(Guid uid)
        {
            var text = notes.GetValueOrDefault(uid) ?? "";
            if (text.Length <= CellLimit) return text;
            tooLong++;
            return "";
        }
    }

    // -----------------------------------------------------------------------------
    // To the workbook

    /// <summary>The workbook's sheets, each with a header row in German or English.</summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> Rows(ProcessBook book, bool german)
    {
        (string, IReadOnlyList<IReadOnlyList<object?>>) Sheet(BookSheet sheet, IEnumerable<object?[]> rows)
        {
            // Header row first, taken from the sheet's column list in the chosen language; the
            // data rows must follow the same column order.
            var list = new List<IReadOnlyList<object?>> { Sheets[sheet].Columns.Select(c => (object?)(german ? Headers[c].De : Headers[c].En)).ToArray() };
            list.AddRange(rows);
            return (SheetName(sheet, german), list);
        }

        // False gives null, which Xlsx writes as no cell at all, so only true flags show, as ja or
        // yes.
        object? YesNo(bool v) => v ? (german ? "ja" : "yes") : null;
        // Step lists go into one cell joined by line feeds; Read's Lines splits them back.
        static string Lines(IEnumerable<string> lines) => string.Join("\n", lines);

        // A group with no processes still gets its row on the groups sheet. The processes and
        // links sheets repeat the group title on each row so Read can rejoin them. A link whose
        // Step index falls outside its process's steps gets an empty step cell, and Read then
        // skips that row as NoStep.
        return
        [
            Sheet(BookSheet.Places, book.Places.Select(p => new object?[] { p.Name, p.Kind is { } kind ? ProcessRules.Word(kind) : null, p.Folder })),
            Sheet(BookSheet.Groups, book.Groups.Select(g => new object?[]
            {
                g.Title, g.Template is { } t ? Lines(t.Steps) : null, g.Template?.MaxInputs, g.Template?.MaxOutputs, g.Notes,
            })),
            Sheet(BookSheet.Processes, book.Groups.SelectMany(g => g.Processes.Select(p => new object?[]
            {
                g.Title, p.Title, Lines(p.Steps), p.MaxInputs, p.MaxOutputs, YesNo(p.Hidden), p.Notes,
            }))),
            Sheet(BookSheet.Links, book.Groups.SelectMany(g => g.Processes.SelectMany(p => p.Links.Select(l => new object?[]
            {
                g.Title, p.Title, l.Step < p.Steps.Count ? p.Steps[l.Step] : null, ProcessRules.Word(l.Side), l.Title,
                l.Target.Place, l.Target.Path, l.Target.Url, YesNo(l.Hidden),
            })))),
            Sheet(BookSheet.QuickLinks, book.QuickLinks.Select(q => new object?[] { q.Title, q.Target.Place, q.Target.Path, q.Target.Url })),
        ];
    }

    /// <summary>
    /// germanUnits chooses between the German and English headers and sheet names.
    /// </summary>
    public static byte[] Write(ProcessBook book, bool germanUnits) => Xlsx.Write(Rows(book, germanUnits));

    // -----------------------------------------------------------------------------
    // From the workbook

    /// <summary>
    /// The book a workbook holds, its sheets and columns found in either language and in any order;
    /// null when it has neither a groups nor a processes sheet. A row that names too little is
    /// skipped with the trouble named.
    /// </summary>
    public static ProcessBook? Read(IReadOnlyList<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> sheets)
    {
        // Sheet rows by kind. Sheet names are compared folded against both languages; when two
        // sheets match one kind, TryAdd keeps the first in workbook order.
        var found = new Dictionary<BookSheet, IReadOnlyList<IReadOnlyList<object?>>>();
        foreach (var (sheetName, sheetRows) in sheets)
        {
            var name = CaseFold.Fold(sheetName);
            foreach (var (sheet, (de, en, _)) in Sheets)
                if (CaseFold.Fold(de) == name || CaseFold.Fold(en) == name)
                    found.TryAdd(sheet, sheetRows);
        }
        // Without a groups or processes sheet there is nothing to build, so the workbook is not
        // taken as a processes book.
        if (!found.ContainsKey(BookSheet.Groups) && !found.ContainsKey(BookSheet.Processes)) return null;

        var skipped = new List<BookSkip>();

        // Places come first. An empty name is skipped as NoTitle, and so is a name whose folded
        // form was already seen, as Twice, which keeps only the first such row.
        var places = new List<BookPlace>();
        var placeNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (r, cell) in Rows(BookSheet.Places))
        {
            var name = Text(cell(Column.Name));
            if (name.Length == 0) { skipped.Add(new(BookSheet.Places, r, BookTrouble.NoTitle)); continue; }
            if (!placeNames.Add(CaseFold.Fold(name))) { skipped.Add(new(BookSheet.Places, r, BookTrouble.Twice)); continue; }
            var kind = Text(cell(Column.Kind));
            // An empty kind cell gives null; otherwise ProcessRules.KindOf reads the folded word.
            places.Add(new BookPlace(name, kind.Length > 0 ? ProcessRules.KindOf(CaseFold.Fold(kind)) : null, Text(cell(Column.Folder))));
        }

        // Groups in the order they first appear, on the groups sheet or else the processes sheet.
        var groups = new List<(string Title, GroupTemplate? Template, string Notes, List<BookProcess> Processes)>();
        // Returns the index of the group whose NameKey equals the title's, or appends a group with
        // no template and no notes when none does. A process naming a group absent from the groups
        // sheet gets its group this way, in order of first appearance.
        int GroupAt(string title)
        {
            var index = groups.FindIndex(g => ProcessRules.NameKey(g.Title) == ProcessRules.NameKey(title));
            if (index >= 0) return index;
            groups.Add((title, null, "", []));
            return groups.Count - 1;
        }

        // The groups sheet is read before the processes sheet, so its rows fix the order of the
        // groups it lists.
        foreach (var (r, cell) in Rows(BookSheet.Groups))
        {
            var title = Text(cell(Column.Group));
            if (title.Length == 0) { skipped.Add(new(BookSheet.Groups, r, BookTrouble.NoTitle)); continue; }
            // A second row whose title has the same NameKey as an earlier group is skipped as
            // Twice.
            if (groups.Any(g => ProcessRules.NameKey(g.Title) == ProcessRules.NameKey(title))) { skipped.Add(new(BookSheet.Groups, r, BookTrouble.Twice)); continue; }
            // A template exists only when the Steps cell has at least one non-blank line; its
            // input and output limits then pass through Number and ProcessRules.Clamp, even when
            // those cells are empty.
            var steps = Lines(cell(Column.Steps));
            groups.Add((title,
                steps.Count > 0 ? new GroupTemplate(steps, ProcessRules.Clamp(Number(cell(Column.MaxInputs))), ProcessRules.Clamp(Number(cell(Column.MaxOutputs)))) : null,
                Note(cell(Column.Notes)), []));
        }

        // Group and process title together form the key, so one process title may appear under
        // different groups but not twice in one.
        var processKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (r, cell) in Rows(BookSheet.Processes))
        {
            var group = Text(cell(Column.Group));
            var title = Text(cell(Column.Process));
            if (group.Length == 0) { skipped.Add(new(BookSheet.Processes, r, BookTrouble.NoGroup)); continue; }
            if (title.Length == 0) { skipped.Add(new(BookSheet.Processes, r, BookTrouble.NoTitle)); continue; }
            if (!processKeys.Add(ProcessRules.NameKey(group, title))) { skipped.Add(new(BookSheet.Processes, r, BookTrouble.Twice)); continue; }
            // The list element is a tuple copy, but its Processes list is shared by reference, so
            // Add reaches the stored group. Each process starts with a fresh List<BookLink>, which
            // the links loop fills.
            groups[GroupAt(group)].Processes.Add(new BookProcess(title,
                ProcessRules.Clamp(Number(cell(Column.MaxInputs))), ProcessRules.Clamp(Number(cell(Column.MaxOutputs))),
                Flag(cell(Column.Hidden)), Note(cell(Column.Notes)), Lines(cell(Column.Steps)), new List<BookLink>()));
        }

        // Links need their processes in place, so this loop must follow the processes loop. The
        // owner is found with the same NameKey pairing as processKeys.
        foreach (var (r, cell) in Rows(BookSheet.Links))
        {
            var key = ProcessRules.NameKey(Text(cell(Column.Group)), Text(cell(Column.Process)));
            var owner = groups.SelectMany(g => g.Processes.Select(p => (Group: g.Title, Process: p)))
                .FirstOrDefault(x => ProcessRules.NameKey(x.Group, x.Process.Title) == key);
            // FirstOrDefault returns a default tuple when no process matches, and its Process is
            // null.
            if (owner.Process is null) { skipped.Add(new(BookSheet.Links, r, BookTrouble.NoProcess)); continue; }
            var stepTitle = CaseFold.Fold(Text(cell(Column.Step)));
            // The step is the index of the first step title that is equal after folding.
            var step = owner.Process.Steps.ToList().FindIndex(s => CaseFold.Fold(s) == stepTitle);
            if (step < 0) { skipped.Add(new(BookSheet.Links, r, BookTrouble.NoStep)); continue; }
            if (TargetOf(cell) is not { } target) { skipped.Add(new(BookSheet.Links, r, BookTrouble.NoTarget)); continue; }
            // The cast holds because every process in groups was created in the loop above with a
            // List<BookLink>.
            var links = (List<BookLink>)owner.Process.Links;
            // Side comes from the folded side word through ProcessRules.SideOf; the link title may
            // be empty.
            links.Add(new BookLink(step, ProcessRules.SideOf(CaseFold.Fold(Text(cell(Column.Side)))), Text(cell(Column.Title)), target, Flag(cell(Column.Hidden))));
        }

        var quickLinks = new List<BookQuickLink>();
        foreach (var (r, cell) in Rows(BookSheet.QuickLinks))
        {
            var title = Text(cell(Column.Title));
            if (title.Length == 0) { skipped.Add(new(BookSheet.QuickLinks, r, BookTrouble.NoTitle)); continue; }
            if (TargetOf(cell) is not { } target) { skipped.Add(new(BookSheet.QuickLinks, r, BookTrouble.NoTarget)); continue; }
            quickLinks.Add(new BookQuickLink(title, target));
        }

        // Groups keep the order they were gathered in, and the list of skipped rows travels with
        // the book.
        return new ProcessBook(places, [.. groups.Select(g => new BookGroup(g.Title, g.Template, g.Notes, g.Processes))], quickLinks)
        {
            Skipped = skipped,
        };

        // A link points at an address, or at a path in a place or in none; a row with none of them has no target.
        static BookTarget? TargetOf(Func<Column, object?> cell)
        {
            // The cells are read as trimmed text, empty when blank. IsWeb, IsPlaced and IsUnplaced
            // decide whether they make a target; when none holds, the row has no target.
            var target = new BookTarget(Text(cell(Column.Place)), Text(cell(Column.Path)), Text(cell(Column.Url)));
            return target.IsWeb || target.IsPlaced || target.IsUnplaced ? target : null;
        }

        // Columns in any order, any of them may be absent; an unknown one is ignored. Row numbers
        // count from the header row as 1, as the sheet shows them.
        IEnumerable<(int Row, Func<Column, object?> Cell)> Rows(BookSheet sheet)
        {
            // A missing or empty sheet yields no rows.
            if (!found.TryGetValue(sheet, out var rows) || rows.Count == 0) yield break;
            var columns = new Dictionary<Column, int>();
            // Header cells map to columns through HeaderOf. Unknown headers are ignored, and for a
            // repeated header the leftmost column wins.
            for (var c = 0; c < rows[0].Count; c++)
                if (Xlsx.Text(rows[0][c]) is { } header && HeaderOf(header) is { } key)
                    columns.TryAdd(key, c);
            for (var r = 1; r < rows.Count; r++)
            {
                var cells = rows[r];
                // Wholly blank rows are passed over without being counted as skipped.
                if (cells.All(c => Xlsx.Text(c) is null)) continue;
                // With the header as row 1, the first data row, rows[1], is reported as row 2. A
                // column that is absent, or lies past the row's last cell, reads as null.
                yield return (r + 1, column => columns.TryGetValue(column, out var i) && i < cells.Count ? cells[i] : null);
            }
        }
    }

    private static Column? HeaderOf(string header)
    {
        // Trailing dots are trimmed, so a header written as Notes. still matches.
        var name = CaseFold.Fold(header).TrimEnd('.');
        foreach (var (column, (de, en)) in Headers)
            if (CaseFold.Fold(de) == name || CaseFold.Fold(en) == name) return column;
        return null;
    }

    /// <summary>
    /// A blank cell gives empty text instead of null, so callers can test Length.
    /// </summary>
    private static string Text(object? cell) => Xlsx.Text(cell) ?? "";

    /// <summary>A note's text, its line breaks normalised and trimmed.</summary>
    private static string Note(object? cell) => cell is string s ? s.Replace("\r\n", "\n", StringComparison.Ordinal).Trim() : Text(cell);

    /// <summary>The lines of a cell, blank ones dropped.</summary>
    private static List<string> Lines(object? cell) =>
        [.. Note(cell).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];

    /// <summary>
    /// A numeric cell is cast to int, dropping any fraction, so 2.9 becomes 2. Otherwise the
    /// trimmed text must parse as an invariant integer, such as 12 but not 12.5; anything else
    /// gives null.
    /// </summary>
    private static int? Number(object? cell) => cell switch
    {
        double d => (int)d,
        _ => int.TryParse(Text(cell), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null,
    };

    /// <summary>
    /// True for a true bool, a nonzero number or one of the listed words after folding; anything
    /// else, blank included, is false.
    /// </summary>
    private static bool Flag(object? cell) => cell switch
    {
        bool b => b,
        double d => d != 0,
        _ => CaseFold.Fold(Text(cell)) is "ja" or "yes" or "x" or "wahr" or "true" or "1",
    };
}
