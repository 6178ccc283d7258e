/*
 * Converts a project's tickets and defects, with their comments, between records and a four-sheet
 * workbook whose sheet names and headers are German or English. From prepares the records for
 * export, Rows lays them out as header plus data rows in a fixed column order, and Write hands
 * those rows to Xlsx.Write. Read takes sheets back, matching sheet and header names in either
 * language and in any case, and builds a SupportBook that also reports skipped rows and which
 * fields the sheets carried. The shared tables Headers, Sheets, TicketField and DefectField tie
 * each column to its names and field, so writing and reading stay in step only while these tables
 * agree. The cell helpers When, Day, Flag and NoteText accept the forms that cells arrive in and
 * give back uniform text.
 */
using System.Globalization;

using Trail.Engine.Text;
using Trail.Engine.Business;



namespace Trail.Engine.Tickets;

/// <summary>The workbook of a project&#39;s ticket and defect register.</summary>
public static class SupportWorkbook
{
    /// <summary>
    /// Each column's header in both languages: Rows writes one of them, and HeaderOf accepts either
    /// when reading. Every column listed for a sheet needs an entry here, or Head throws on the
    /// missing key.
    /// </summary>
    private static readonly IReadOnlyDictionary<Column, (string De, string En)> Headers = new Dictionary<Column, (string De, string En)>
    {
        [Column.Number]             = ("Nummer", "Number"),
        [Column.Title]              = ("Titel", "Title"),
        [Column.Stage]              = ("Stand", "Stage"),
        [Column.Type]               = ("Typ", "Type"),
        [Column.Prio]               = ("Priorität", "Priority"),
        [Column.Owner]              = ("Verantwortlich", "Owner"),
        [Column.Country]            = ("Land", "Country"),
        [Column.Deadline]           = ("Frist", "Deadline"),
        [Column.Created]            = ("Erstellt", "Created"),
        [Column.Done]               = ("Erledigt", "Done"),
        [Column.Closed]             = ("Geschlossen", "Closed"),
        [Column.Detected]           = ("Gefunden in", "Detected"),
        [Column.Defects]            = ("Defekte", "Defects"),
        [Column.Target]             = ("Ziel", "Target"),
        [Column.Escalated]          = ("Eskaliert", "Escalated"),
        [Column.Ir]                 = ("IR", "IR"),
        [Column.Outcome]            = ("Ergebnis", "Outcome"),
        [Column.Impact]             = ("Auswirkung", "Impact"),
        [Column.Origins]            = ("Tickets", "Tickets"),
        [Column.Module]             = ("Modul", "Module"),
        [Column.ProductRisk]        = ("Produktrisiko", "Product risk"),
        [Column.BusinessRisk]       = ("Geschäftsrisiko", "Business risk"),
        [Column.ImplementationRisk] = ("Umsetzungsrisiko", "Implementation risk"),
        [Column.Occurrence]         = ("Auftreten", "Occurrence"),
        [Column.Status]             = ("Status", "Status"),
        [Column.Notes]              = ("Notizen", "Notes"),
        [Column.Ticket]             = ("Ticket", "Ticket"),
        [Column.Defect]             = ("Defekt", "Defect"),
        [Column.Written]            = ("Geschrieben", "Written"),
        [Column.Author]             = ("Autor", "Author"),
        [Column.Text]               = ("Text", "Text"),
    };



    /// <summary>
    /// The ticket sheet's columns in sheet order. The ticket row array built in Rows lists its
    /// values in exactly this order, so the two must change together.
    /// </summary>
    private static readonly Column[] TicketColumns =
    {
        Column.Number, Column.Title, Column.Stage, Column.Type, Column.Prio,
        Column.Owner, Column.Country, Column.Deadline, Column.Created, Column.Done,
        Column.Closed, Column.Detected, Column.Defects, Column.Target,
        Column.Escalated, Column.Ir, Column.Outcome, Column.Impact,
    };



    /// <summary>
    /// The defect sheet's columns in sheet order. The defect row array in Rows must follow the same
    /// order.
    /// </summary>
    private static readonly Column[] DefectColumns =
    {
        Column.Number, Column.Title, Column.Origins, Column.Module, Column.Detected,
        Column.Target, Column.ProductRisk, Column.BusinessRisk,
        Column.ImplementationRisk, Column.Occurrence, Column.Prio, Column.Status,
        Column.Notes,
    };



    /// <summary>
    /// Each sheet's name in both languages and its column list. Read matches incoming sheet names
    /// against both names; Rows takes the header row from the column list.
    /// </summary>
    private static readonly IReadOnlyDictionary<SupportSheet, (string De, string En, Column[] Columns)> Sheets = new Dictionary<SupportSheet, (string, string, Column[])>
    {
        [SupportSheet.Tickets]         = ("Tickets", "Tickets", TicketColumns),
        [SupportSheet.TicketComments]  = ("Ticket-Kommentare", "Ticket comments", new[] { Column.Ticket, Column.Written, Column.Author, Column.Text }),
        [SupportSheet.Defects]         = ("Defekte", "Defects", DefectColumns),
        [SupportSheet.DefectComments]  = ("Defekt-Kommentare", "Defect comments", new[] { Column.Defect, Column.Written, Column.Author, Column.Text }),
    };



    /// <summary>
    /// Indexes Sheets directly, so a sheet with no entry there throws KeyNotFoundException.
    /// </summary>
    public static string SheetName(SupportSheet sheet, bool german) => german ? Sheets[sheet].De : Sheets[sheet].En;

    /// <summary>
    /// How a comment names its record. A number of "  17 " gives "17"; a null or blank number gives
    /// the title unchanged.
    /// </summary>
    public static string Reference(string? number, string title) => string.IsNullOrWhiteSpace(number) ? title : number!.Trim();



    // -----------------------------------------------------------------------------
    // From the database



    public static SupportExport From(
        IEnumerable<(Guid Id, Ticket Ticket)> tickets, Func<Guid, IEnumerable<TicketComment>> ticketComments,
        IEnumerable<(Guid Id, Defect Defect)> defects, Func<Guid, IEnumerable<DefectComment>> defectComments)
    {
        // Counts every comment and every defect note left out for length. The ToList and ToArray
        // calls below run all the queries before the export is built, so the count is final by
        // then.
        var tooLong = 0;

        // Both lists are enumerated twice below, once for comments and once for records, so the
        // sources are materialised first.
        var ticketList = tickets.ToList();
        var defectList = defects.ToList();

        // Comments are sorted by their Created text with ordinal comparison, so they come out in
        // time order only as far as the stamps sort as written. Each comment names its ticket by
        // Reference, not by Id.
        var ticketBook = ticketList.SelectMany(t => ticketComments(t.Id)
            .OrderBy(c => c.Created, StringComparer.Ordinal).Where(c => Fits(c.Text)).Select(c => new BookComment(Reference(t.Ticket.Number, t.Ticket.Title), c.Created, c.Author, c.Text))).ToList();

        var defectBook = defectList.SelectMany(d => defectComments(d.Id)
            .OrderBy(c => c.Created, StringComparer.Ordinal).Where(c => Fits(c.Text)).Select(c => new BookComment(Reference(d.Defect.Number, d.Defect.Title), c.Created, c.Author, c.Text))).ToList();

        // SourceId is cleared on every exported ticket. A defect whose notes are too long keeps
        // its other fields, with Notes set to null.
        var book = new SupportBook(
            ticketList.Select(t => t.Ticket with { SourceId = null }).ToArray(),
            ticketBook,
            defectList.Select(d => Fits(d.Defect.Notes) ? d.Defect : d.Defect with { Notes = null }).ToArray(),
            defectBook);
        return new SupportExport(book, tooLong);

        // True for null or for up to 32767 characters. A longer text adds one to tooLong and is
        // left out.
        bool Fits(string? text)
        {
            if (text is null || text.Length <= 32767) return true;
            tooLong++;
            return false;
        }
    }



    // -----------------------------------------------------------------------------
    // To the workbook



    /// <summary>The workbook&#39;s sheets, each with a header row in German or English.</summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> Rows(SupportBook book, bool german)
    {
        // The header text for a column in the chosen language.
        string Head(Column c) => german ? Headers[c].De : Headers[c].En;

        (string, IReadOnlyList<IReadOnlyList<object?>>) Sheet(SupportSheet sheet, IEnumerable<object?[]> rows)
        {
            // The header row always comes first, built from the sheet's column list, so data
            // starts at index 1. Read relies on this layout.
            var list = new List<IReadOnlyList<object?>> { Sheets[sheet].Columns.Select(c => Head(c)).ToArray() };
            list.AddRange(rows);
            return (SheetName(sheet, german), list);
        }

        // A set flag writes "ja" or "yes". An unset one writes a blank cell rather than "no",
        // which Flag reads back as false.
        object? YesNo(bool v) => v ? (german ? "ja" : "yes") : null;

        // A comment row in the order record, time, author, text, matching both comment sheets'
        // column lists.
        static object?[] C(BookComment c) => new object?[] { c.Record, c.Created, c.Author, c.Text };

        // Sheets come out in the order tickets, ticket comments, defects, defect comments. Each
        // ticket row puts the Defect value under the Defects header and writes Ir through YesNo.
        return new[]
        {
            Sheet(SupportSheet.Tickets, book.Tickets.Select(t => new object?[]
            {
                t.Number, t.Title, t.Stage, t.Type, t.Prio, t.Owner, t.Country,
                t.Deadline, t.Created, t.Done, t.Closed, t.Detected, t.Defect,
                t.Target, t.Escalated, YesNo(t.Ir), t.Outcome, t.Impact,
            })),
            Sheet(SupportSheet.TicketComments, book.TicketComments.Select(C)),
            Sheet(SupportSheet.Defects, book.Defects.Select(d => (object?[])
            [
                d.Number, d.Title, d.Origins, d.Module, d.Detected, d.Target,
                d.ProductRisk, d.BusinessRisk, d.ImplementationRisk, d.Occurrence,
                d.Prio, d.Status, d.Notes,
            ])),
            Sheet(SupportSheet.DefectComments, book.DefectComments.Select(C)),
        };
    }



    /// <summary>
    /// Lays the book out with Rows and returns the bytes Xlsx.Write makes of those sheets.
    /// </summary>
    public static byte[] Write(SupportBook book, bool german) => Xlsx.Write(Rows(book, german));



    // -----------------------------------------------------------------------------
    // From the workbook



    public static SupportBook? Read(IReadOnlyList<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows)> sheets,
                                    BusinessListSet? lists = null)
    {
        // Without a list set, values are read against BusinessListSet.Defaults.
        lists ??= BusinessListSet.Defaults;

        // In either language, in any case.

        var found = new Dictionary<SupportSheet, IReadOnlyList<IReadOnlyList<object?>>>();

        foreach (var (sheetName, sheetRows) in sheets)
        {
            // Names are folded on both sides. TryAdd keeps the first sheet that matches a kind and
            // ignores later ones.
            var name = CaseFold.Fold(sheetName);
            foreach (var (sheet, (de, en, _)) in Sheets)
                if (CaseFold.Fold(de) == name || CaseFold.Fold(en) == name)
                    found.TryAdd(sheet, sheetRows);
        }

        // Returns null when neither a ticket nor a defect sheet is present, even if comment sheets
        // are. A workbook with only one of the two is still read.
        if (!found.ContainsKey(SupportSheet.Tickets) && !found.ContainsKey(SupportSheet.Defects))
            return null;

        var skipped = new List<SupportSkip>();

        // The columns a sheet&#39;s header row names.

        HashSet<Column> UsedColumns(SupportSheet sheet)
        {
            // A missing sheet, or one with no rows at all, carries no columns.
            if (!found.TryGetValue(sheet, out var rows) || rows.Count == 0) return new HashSet<Column>();

            var used = new HashSet<Column>();
            // Only header cells that read as text count, and headers HeaderOf does not know are
            // ignored.
            foreach (var header in rows[0].Select(Xlsx.Text).OfType<string>())
                if (HeaderOf(header) is Column c) used.Add(c);
            return used;
        }

        // Columns in any order, any of them may be absent; an unknown one is ignored.

        IEnumerable<(int Row, Func<Column, object?> Cell)> Rows(SupportSheet sheet)
        {
            if (!found.TryGetValue(sheet, out var rows) || rows.Count == 0) yield break;

            var columns = new Dictionary<Column, int>();
            // Maps each recognised header to its position. When a header is repeated, TryAdd keeps
            // the leftmost one.
            for (var c = 0; c < rows[0].Count; c++)
            {
                var header = Xlsx.Text(rows[0][c]);
                if (header is null) continue;

                var key = HeaderOf(header);
                if (key is not null) columns.TryAdd(key.Value, c);
            }

            // Row numbers are reported one-based, as the sheet shows them: index 1, the first data
            // row, is reported as row 2.
            for (var r = 1; r < rows.Count; r++)
            {
                var cells = rows[r];
                // A row with no text in any cell is passed over without being recorded as skipped.
                if (cells.All(c => Xlsx.Text(c) is null)) continue;

                // A cell the row does not carry reads as blank.

                yield return (r + 1, column => columns.TryGetValue(column, out var i) && i < cells.Count ? cells[i] : null);
            }
        }

        // The fields whose columns the sheet carries.

        HashSet<string> Managed(SupportSheet sheet, IReadOnlyDictionary<Column, string> fields)
        {
            var accept = new HashSet<string>();
            // A recognised header that has no field in the given map, such as Notes on the ticket
            // sheet, adds nothing.
            foreach (var c in UsedColumns(sheet).Where(fields.ContainsKey)) accept.Add(fields[c]);
            return accept;
        }

        // A row without a title is skipped, and so is one whose number, or title,
        // came before.

        var tickets = new List<Ticket>();
        // Holds the keys built by Unique, compared ordinally.
        var ticketKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (r, cell) in Rows(SupportSheet.Tickets))
        {
            var title = Text(cell(Column.Title));
            var number = Optional(cell(Column.Number));

            // The title is checked first, so a titleless row never enters ticketKeys and cannot
            // block a later row as a duplicate.
            if (title.Length == 0) { skipped.Add(new(SupportSheet.Tickets, r, SupportTrouble.NoTitle)); continue; }
            if (!Unique(ticketKeys, number, title)) { skipped.Add(new(SupportSheet.Tickets, r, SupportTrouble.Twice)); continue; }

            tickets.Add(new Ticket
            {
                Title = title,
                Number = number,
                Stage = lists.TicketStages.Read(Optional(cell(Column.Stage))) ?? "",
                Type = lists.TicketTypes.Read(Optional(cell(Column.Type))),
                Prio = lists.TicketPrios.Read(Optional(cell(Column.Prio))),
                Owner = Optional(cell(Column.Owner)),
                Country = Optional(cell(Column.Country)),
                Deadline = Day(cell(Column.Deadline)),
                Created = Day(cell(Column.Created)),
                Done = Day(cell(Column.Done)),
                Closed = Day(cell(Column.Closed)),
                Detected = Optional(cell(Column.Detected)),
                Defect = Optional(cell(Column.Defects)),
                Target = Optional(cell(Column.Target)),
                Escalated = Optional(cell(Column.Escalated)),
                Ir = Flag(cell(Column.Ir)),
                Outcome = Optional(cell(Column.Outcome)),
                Impact = Optional(cell(Column.Impact)),
            });
        }

        var defects = new List<Defect>();
        var defectKeys = new HashSet<string>(StringComparer.Ordinal);
        // Defect rows follow the same rules as ticket rows, with their own set of keys, so a
        // ticket and a defect may share a number.
        foreach (var (r, cell) in Rows(SupportSheet.Defects))
        {
            var title = Text(cell(Column.Title));
            var number = Optional(cell(Column.Number));

            if (title.Length == 0) { skipped.Add(new(SupportSheet.Defects, r, SupportTrouble.NoTitle)); continue; }
            if (!Unique(defectKeys, number, title)) { skipped.Add(new(SupportSheet.Defects, r, SupportTrouble.Twice)); continue; }

            // A cell&#39;s value as the named list reads it.

            string? Listed(string list, Column c) => lists[list].Read(Optional(cell(c)));

            defects.Add(new Defect
            {
                Title = title,
                Number = number,
                Origins = Optional(cell(Column.Origins)),
                Module = Optional(cell(Column.Module)),
                Detected = Optional(cell(Column.Detected)),
                Target = Optional(cell(Column.Target)),
                ProductRisk = Listed("business.risks", Column.ProductRisk),
                BusinessRisk = Listed("business.risks", Column.BusinessRisk),
                ImplementationRisk = Listed("business.risks", Column.ImplementationRisk),
                Occurrence = Listed("business.occurrences", Column.Occurrence),
                Prio = Listed("business.defectPrios", Column.Prio),
                Status = Listed("business.defectStatuses", Column.Status),
                Notes = NoteText(cell(Column.Notes)) is { Length: > 0 } notes ? notes : null,
            });
        }

        // The comment sheets are read here, after the ticket and defect rows, so their skips
        // follow those in Skipped. Comments are not checked against the tickets or defects that
        // were read.
        return new SupportBook(
            tickets,
            Comments(SupportSheet.TicketComments, Column.Ticket),
            defects,
            Comments(SupportSheet.DefectComments, Column.Defect))
        {
            Skipped = skipped,
            TicketFields = Managed(SupportSheet.Tickets, TicketField),
            DefectFields = Managed(SupportSheet.Defects, DefectField),
            HasTickets = found.ContainsKey(SupportSheet.Tickets),
            HasDefects = found.ContainsKey(SupportSheet.Defects),
        };



        // A comment needs its record, its time and its text; a row that lacks one
        // is skipped with the trouble named.

        List<BookComment> Comments(SupportSheet sheet, Column record)
        {
            var comments = new List<BookComment>();
            foreach (var (r, cell) in Rows(sheet))
            {
                var reference = Text(cell(record));
                var written = When(cell(Column.Written));
                var text = NoteText(cell(Column.Text));

                // Only the first missing part is reported, in the order record, time, text: a row
                // with neither record nor text is skipped as NoRecord. Author is optional.
                SupportTrouble? trouble = reference.Length == 0 ? SupportTrouble.NoRecord
                                        : written is null ? SupportTrouble.NoTime
                                        : text.Length == 0 ? SupportTrouble.NoText
                                        : null;

                if (trouble is SupportTrouble t) skipped.Add(new(sheet, r, t));
                else comments.Add(new BookComment(reference, written, Optional(cell(Column.Author)), text, r));
            }

            return comments;
        }
    }



    // -----------------------------------------------------------------------------
    // The cells



    /// <summary>
    /// The time of a cell as an ISO stamp — or <c>null</c> when the cell holds none. A serial
    /// number; the ISO form, with the seconds or without; or the German form, with a time or
    /// without — tested in that order, so a sixteen-character ISO stamp stays without seconds.
    /// </summary>
    public static string? When(object? cell)
    {
        if (cell is double serial)
        {
            // The bounds keep the serial within the range FromOADate accepts, so zero, negative
            // and oversized serials give null instead of an exception.
            if (!(serial > 0 && serial < 2_958_466)) return null;

            // A serial always comes back with seconds.
            return DateTime.FromOADate(serial).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        var text = Xlsx.Text(cell);
        if (text is null) return null;

        // Exact ISO forms with a T or a space between date and time. No surrounding whitespace is
        // allowed here.
        string[] exact = { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
        if (DateTime.TryParseExact(text, exact, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            return (text.Length == 16 ? time.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) : time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));

        // The German forms, with or without a time, and a bare ISO date. A date alone comes back
        // at midnight with seconds.
        string[] loose = { "d.M.yyyy H:mm:ss", "d.M.yyyy H:mm", "d.M.yyyy", "yyyy-MM-dd" };
        return DateTime.TryParseExact(text, loose, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)
            ? d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null;
    }



    /// <summary>
    /// Whether two stamps mean the same time: equal as written, or equal once parsed.
    /// </summary>
    public static bool SameTime(string a, string b) =>
        a == b || (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var x)
               && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out var y) && x == y);



    private static string? Day(object? cell)
    {
        // Xlsx.Date is tried first. Only when it gives null is the cell read as German date text.
        var date = Xlsx.Date(cell);
        if (date is null)
        {
            // A date written as text, in the German form.

            var text = Xlsx.Text(cell);
            if (text is null || !DateTime.TryParseExact(text, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return null;
            // Rewritten in the same yyyy-MM-dd form that Day returns for other cells.
            date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return date;
    }



    /// <summary>Either language&#39;s name for a column, ignoring trailing full stops.</summary>
    private static Column? HeaderOf(string header)
    {
        // Folding and then dropping trailing full stops lets "Nummer." or "NUMBER" match the
        // Number column. Full stops elsewhere in the header still count.
        var name = CaseFold.Fold(header).TrimEnd('.');

        // The first entry whose German or English name matches wins.
        foreach (var (column, (de, en)) in Headers)
            if (CaseFold.Fold(de) == name || CaseFold.Fold(en) == name) return column;

        return null;
    }



    /// <summary>One of the workbook&#39;s columns.</summary>
    public enum Column
    {
        /// <summary>
        /// The sheet column lists, Headers and both field maps are keyed on these members.
        /// </summary>
        Number, Title, Stage, Type, Prio, Owner, Country, Deadline, Created, Done, Closed,
        Detected, Defects, Target, Escalated, Ir, Outcome, Impact,
        Origins, Module, ProductRisk, BusinessRisk, ImplementationRisk, Occurrence, Status,
        Notes,
        Ticket, Defect, Written, Author, Text,
    }



    /// <summary>
    /// True for a true bool, a nonzero number, or text that folds to one of the listed words.
    /// Anything else, including a blank cell or "no", is false.
    /// </summary>
    private static bool Flag(object? cell) => cell switch
    {
        bool b => b,
        double d => d != 0,
        _ => CaseFold.Fold(Text(cell)) is "ja" or "yes" or "x" or "wahr" or "true" or "1",
    };

    /// <summary>
    /// Text gives "" for a cell with no text, while Optional gives null, so required values use
    /// Text and optional ones use Optional.
    /// </summary>
    private static string Text(object? cell) => Xlsx.Text(cell) ?? "";
    private static string? Optional(object? cell) => Xlsx.Text(cell);

    /// <summary>A note&#39;s text, its line breaks normalised and trimmed.</summary>
    private static string NoteText(object? cell) =>
        cell is string s && s.Trim().Length > 0 ? s.Replace("\r\n", "\n", StringComparison.Ordinal).Trim() : Text(cell);



    // -----------------------------------------------------------------------------
    // Fields

    // The field each column is read into.



    private static readonly IReadOnlyDictionary<Column, string> TicketField = new Dictionary<Column, string>
    {
        [Column.Number] = "number", [Column.Title] = "title", [Column.Stage] = "stage",
        [Column.Type] = "type", [Column.Prio] = "prio", [Column.Owner] = "owner",
        [Column.Country] = "country", [Column.Deadline] = "deadline", [Column.Created] = "created",
        [Column.Done] = "done", [Column.Closed] = "closed", [Column.Detected] = "detected",
        [Column.Defects] = "defect", [Column.Target] = "target", [Column.Escalated] = "escalated",
        [Column.Ir] = "ir", [Column.Outcome] = "outcome", [Column.Impact] = "impact",
    };

    /// <summary>
    /// The field name for each defect column, used the same way for the defect sheet.
    /// </summary>
    private static readonly IReadOnlyDictionary<Column, string> DefectField = new Dictionary<Column, string>
    {
        [Column.Number] = "number", [Column.Title] = "title", [Column.Origins] = "origins",
        [Column.Module] = "module", [Column.Detected] = "detected", [Column.Target] = "target",
        [Column.ProductRisk] = "productRisk", [Column.BusinessRisk] = "businessRisk",
        [Column.ImplementationRisk] = "implementationRisk", [Column.Occurrence] = "occurrence",
        [Column.Prio] = "prio", [Column.Status] = "status", [Column.Notes] = "notes",
    };



    /// <summary>
    /// Every field name each sheet can carry, as ordinal sets.
    /// </summary>
    public static readonly IReadOnlySet<string> AllTicketFields = TicketField.Values.ToHashSet(StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> AllDefectFields = DefectField.Values.ToHashSet(StringComparer.Ordinal);



    /// <summary>
    /// The "#" and "=" prefixes keep a number key from ever equalling a title key. Add returns
    /// false on a repeat, so a second row with the same number, or two numberless rows whose titles
    /// fold alike, reports Twice.
    /// </summary>
    private static bool Unique(HashSet<string> seen, string? number, string title) =>
        seen.Add(number is not null ? "#" + DefectLinks.Key(number) : "=" + CaseFold.Fold(title));

}
