using Trail.Data;
using Trail.Engine.Business;
using Trail.Engine.Text;
using Trail.Engine.Tickets;

namespace Trail.Sync;

/// <summary>
/// What bringing a support book into the stores does, through the same path
/// editing takes: a ticket that exists is edited, one the store holds no
/// copy of is added.
/// </summary>
public static class SupportImport
{
    /// <summary>
    /// Every name the book brought that no list holds, appended to the list it
    /// belongs to on the store that holds it.
    /// </summary>
    public static async Task<IReadOnlyList<(string Setting, IReadOnlyList<string> Added)>> ExtendListsAsync(
        IRecordWriter writer, TrailDb db, SupportBook book, CancellationToken cancel = default)
    {
        // Each missing name is appended to the list already held, so one edit per setting rewrites
        // that whole list with the old entries kept in order.
        var lists = await BusinessListStore.BusinessListsAsync(db, cancel);
        var missing = TicketLists.Missing(lists, book.Tickets).Concat(DefectLists.Missing(lists, book.Defects)).ToList();
        foreach (var (setting, added) in missing)
            await writer.EditAsync("setting", Mapping.SettingUid(setting),
                BusinessListStore.FieldsOf(TicketLists.Append(lists[setting], added)), cancel);
        // The caller gets back exactly what was appended, one entry per setting that grew.
        return missing;
    }

    public static async Task<SupportImportResult> ImportAsync(
        IRecordWriter writer, TrailDb db, SupportBook book, CancellationToken cancel = default)
    {
        var stored = await TicketStore.TicketsAsync(db, cancel);
        var storedDefects = await DefectStore.DefectsAsync(db, cancel);
        var unplaced = new List<SupportSkip>();
        int commentsAdded = 0, commentsChanged = 0;

        var tickets = new Finder(stored.Tickets.Select(t => (t.Uid, t.Ticket.Number, t.Ticket.Title)));
        var atTicket = stored.Tickets.ToDictionary(t => t.Uid, t => t.Ticket);
        // The stored stage list may be empty, so new stageless tickets then open at "Ongoing".
        var first = stored.Lists.TicketStages.Entries.FirstOrDefault()?.Value ?? "Ongoing";
        int ticketsAdded = 0, ticketsChanged = 0, ticketsKept = 0, leftOut = 0;
        foreach (var ticket in book.Tickets)
        {
            // Rows of a type marked Skip are only counted in leftOut; they are never added or
            // edited.
            if (stored.Lists.TicketTypes.Find(ticket.Type) is { Skip: true }) { leftOut++; continue; }
            var fields = Only(TicketStore.FieldsOf(ticket), book.TicketFields);
            var stageless = ticket.Stage.Length == 0;
            if (tickets.Find(ticket.Number, ticket.Title) is not { } uid)
            {
                // A sheet that never brought a stage opens a ticket at the
                // head of the stage list. A stage the sheet did bring is kept
                // as it stands.
                if (stageless) fields["stage"] = System.Text.Json.JsonSerializer.SerializeToElement(first);
                // Registering the new uid lets a later row with the same number or title edit this
                // ticket instead of adding a second one. It also lets comments in this book find
                // the ticket.
                var added = await writer.AddAsync("ticket", fields, cancel);
                tickets.Add(added, ticket.Number, ticket.Title);
                atTicket[added] = ticket;
                ticketsAdded++;
                continue;
            }
            // Only what the sheet changed is pushed, so a round trip with
            // nothing moved changes nothing and counts nothing.
            if (stageless) fields.Remove("stage");
            if (await WriteChangesAsync(writer, "ticket", uid, fields, TicketStore.FieldsOf(atTicket[uid]), cancel)) ticketsChanged++;
            else ticketsKept++;
        }

        var defectIds = new Finder(storedDefects.Defects.Select(d => (d.Uid, d.Defect.Number, d.Defect.Title)));
        var atDefect = storedDefects.Defects.ToDictionary(d => d.Uid, d => d.Defect);
        int defectsAdded = 0, defectsChanged = 0, defectsKept = 0;
        foreach (var defect in book.Defects)
        {
            var fields = Only(DefectStore.FieldsOf(defect), book.DefectFields);
            if (defectIds.Find(defect.Number, defect.Title) is not { } uid)
            {
                var added = await writer.AddAsync("defect", fields, cancel);
                defectIds.Add(added, defect.Number, defect.Title);
                atDefect[added] = defect;
                defectsAdded++;
                continue;
            }
            if (await WriteChangesAsync(writer, "defect", uid, fields, DefectStore.FieldsOf(atDefect[uid]), cancel)) defectsChanged++;
            else defectsKept++;
        }

        // What the store keeps under each record, held while the comments
        // land, so a comment already there is edited in place on the next
        // import rather than added again.
        var ticketComments = stored.Comments.ToDictionary(c => c.Key,
            c => c.Value.Select(x => (x.Uid, x.Comment.Created, x.Comment.Author, x.Comment.Text)).ToList());
        // Ticket comments run after every ticket row, so a comment can name a ticket this same
        // import just added.
        foreach (var comment in book.TicketComments)
        {
            // The reference is tried as a number first and then as a title. A comment naming
            // neither is reported with its row, not dropped silently.
            if (tickets.Find(comment.Record) is not { } ticket)
            {
                unplaced.Add(new SupportSkip(SupportSheet.TicketComments, comment.Row, SupportTrouble.NamesNoTicket));
                continue;
            }
            var outcome = await CommentAsync(writer, "ticketComment", ticketComments, ticket, comment,
                () => TicketStore.FieldsOf(new TicketComment { Ticket = ticket, Created = comment.Created, Author = comment.Author, Text = comment.Text }), cancel);
            if (outcome == Outcome.Added) commentsAdded++;
            else if (outcome == Outcome.Changed) commentsChanged++;
        }

        var defectComments = storedDefects.Comments.ToDictionary(c => c.Key,
            c => c.Value.Select(x => (x.Uid, x.Comment.Created, x.Comment.Author, x.Comment.Text)).ToList());
        foreach (var comment in book.DefectComments)
        {
            if (defectIds.Find(comment.Record) is not { } defect)
            {
                unplaced.Add(new SupportSkip(SupportSheet.DefectComments, comment.Row, SupportTrouble.NamesNoTicket));
                continue;
            }
            var outcome = await CommentAsync(writer, "defectComment", defectComments, defect, comment,
                () => DefectStore.FieldsOf(new DefectComment { Defect = defect, Created = comment.Created, Author = comment.Author, Text = comment.Text }), cancel);
            if (outcome == Outcome.Added) commentsAdded++;
            else if (outcome == Outcome.Changed) commentsChanged++;
        }

        return new SupportImportResult(ticketsAdded, ticketsChanged, ticketsKept, defectsAdded,
            defectsChanged, defectsKept, commentsAdded, commentsChanged, leftOut, unplaced);
    }

    private enum Outcome { Kept, Added, Changed }

    /// <summary>
    /// One comment's row after a reading: the held copy is edited in
    /// place, any other is added. Matched on the moment it landed and its
    /// author, so the same comment read again is that comment and not a
    /// second one.
    /// </summary>
    private static async Task<Outcome> CommentAsync(
        IRecordWriter writer, string entity, Dictionary<Guid, List<(Guid Uid, string Created, string Author, string Text)>> held,
        Guid record, BookComment comment, Func<Dictionary<string, System.Text.Json.JsonElement>> fields, CancellationToken cancel)
    {
        // A record with no stored comments gets an empty list. That list is kept in the shared
        // map, so later rows for the same record see it.
        var have = held.TryGetValue(record, out var list) ? list : held[record] = [];
        var found = have.FindIndex(c => SupportWorkbook.SameTime(c.Created, comment.Created)
                                     && CaseFold.Fold(c.Author) == CaseFold.Fold(comment.Author));
        if (found < 0)
        {
            var uid = await writer.AddAsync(entity, fields(), cancel);
            // Holding the new comment means a repeat row in the same book matches it, so it is
            // edited or kept rather than added twice.
            have.Add((uid, comment.Created, comment.Author, comment.Text));
            return Outcome.Added;
        }
        // Text is compared exactly, with ordinal string equality. A change in case alone therefore
        // still counts as an edit.
        if (have[found].Text == comment.Text) return Outcome.Kept;
        await writer.EditAsync(entity, have[found].Uid, new Dictionary<string, System.Text.Json.JsonElement> { ["text"] = System.Text.Json.JsonSerializer.SerializeToElement(comment.Text) }, cancel);
        have[found] = have[found] with { Text = comment.Text };
        return Outcome.Changed;
    }

    private static async Task<bool> WriteChangesAsync(IRecordWriter writer, string entity, Guid uid,
        Dictionary<string, System.Text.Json.JsonElement> fields, Dictionary<string, System.Text.Json.JsonElement> held, CancellationToken cancel)
    {
        // Fields are compared by their raw JSON text, so 1 and 1.0 differ. A field the store lacks
        // always counts as changed. Stored fields the sheet leaves out are never touched.
        var changed = fields.Where(f => !held.TryGetValue(f.Key, out var h) || h.GetRawText() != f.Value.GetRawText())
            .ToDictionary(f => f.Key, f => f.Value);
        // With nothing changed, no edit is written and the record counts as kept.
        if (changed.Count == 0) return false;
        await writer.EditAsync(entity, uid, changed, cancel);
        return true;
    }

    private static Dictionary<string, System.Text.Json.JsonElement> Only(
        Dictionary<string, System.Text.Json.JsonElement> fields, IReadOnlySet<string> kept) =>
        // Title is not one of a sheet's own columns but names its ticket, so
        // it is carried along.
        fields.Where(f => kept.Contains(f.Key) || f.Key == "title").ToDictionary(f => f.Key, f => f.Value);

    private sealed class Finder
    {
        /// <summary>
        /// Keys are matched ordinally after normalising by DefectLinks.Key or CaseFold.Fold.
        /// </summary>
        private readonly Dictionary<string, Guid> _byNumber = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Guid> _byTitle = new(StringComparer.Ordinal);
        public Finder(IEnumerable<(Guid Uid, string Number, string Title)> held)
        { foreach (var (uid, number, title) in held) Add(uid, number, title); }
        public void Add(Guid uid, string number, string title)
        {
            // A record is indexed by its number when it has one and by its title only when it does
            // not. TryAdd keeps the first uid when two records share a key.
            if (!string.IsNullOrWhiteSpace(number)) _byNumber.TryAdd(DefectLinks.Key(number), uid);
            else _byTitle.TryAdd(CaseFold.Fold(title), uid);
        }
        /// <summary>
        /// A row with a number never falls back to its title, so a numbered row cannot match an
        /// unnumbered record with the same title.
        /// </summary>
        public Guid? Find(string number, string title) =>
            string.IsNullOrWhiteSpace(number) ? _byTitle.TryGetValue(CaseFold.Fold(title), out var g) ? g : null
                                              : _byNumber.TryGetValue(DefectLinks.Key(number), out var g2) ? g2 : null;
        public Guid? Find(string reference) =>
            _byNumber.TryGetValue(DefectLinks.Key(reference), out var g) ? g
                : _byTitle.TryGetValue(CaseFold.Fold(reference), out var g2) ? g2 : null;
    }
}
