namespace Trail.Data;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Trail.Engine.Food;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Engine.People;
using Trail.Engine.Plan;
using Trail.Engine.Seed;

/// <summary>Conversion between parsed engine values and database rows.</summary>
public static class Mapping
{
    /// <summary>An account as a row; the kind becomes its lowercase name.</summary>
    public static AccountRow ToRow(this Account account, string notePath) => new()
    {
        Number = account.Number,
        Title = account.Title,
        Kind = account.Kind.ToString().ToLowerInvariant(),
        Group = account.Group,
        Currency = account.Currency,
        Opening = account.Opening,
        OpeningDate = account.OpeningDate,
        Closed = account.Closed,
        Iban = account.Iban,
        BankAccount = account.BankAccount,
        PersonTitle = account.PersonTitle,
        NotePath = notePath,
    };

    /// <summary>The accounting part of an account, with its note path and bookkeeping columns dropped.</summary>
    public static Account ToAccount(this AccountRow row) => new()
    {
        Number = row.Number,
        Title = row.Title,
        Kind = Enum.Parse<AccountKind>(row.Kind, ignoreCase: true),
        Group = row.Group,
        Currency = row.Currency,
        Opening = row.Opening,
        OpeningDate = row.OpeningDate,
        Closed = row.Closed,
        Iban = row.Iban,
        BankAccount = row.BankAccount,
        PersonTitle = row.PersonTitle,
    };

    /// <summary>The stable uid of a ledger line, taken from where it is written (journal plus line), so reparsing never changes it.</summary>
    public static Guid ImportedUid(string journalPath, int line) => NameBased($"trail-posting\n{journalPath}\n{line}");

    /// <summary>A posting with a uid, or without one for a posting read from the journals (its stable uid comes from where it is written).</summary>
    public static PostingRow ToRow(this Posting posting, string journalPath, Guid? uid = null) => new()
    {
        Uid = uid ?? ImportedUid(journalPath, posting.Line),
        JournalPath = journalPath,
        Date = posting.Date,
        Debit = posting.Debit,
        Credit = posting.Credit,
        Amount = posting.Amount,
        Currency = posting.Currency,
        Text = posting.Text,
        Reference = posting.Reference,
        CounterAmount = posting.CounterAmount,
        CounterCurrency = posting.CounterCurrency,
        Line = posting.Line,
        EntryLine = posting.EntryLine,
        SplitOf = posting.SplitOf,
        ImportKey = posting.ImportKey,
        Entry = uid == null ? ImportedUid(journalPath, posting.EntryLine) : uid,
    };

    /// <summary>A ledger line without its storage keys; the entry uid is kept so an entry's lines group back together.</summary>
    public static Posting ToPosting(this PostingRow row) => new()
    {
        Date = row.Date,
        Debit = row.Debit,
        Credit = row.Credit,
        Amount = row.Amount,
        Currency = row.Currency,
        Text = row.Text,
        Reference = row.Reference,
        CounterAmount = row.CounterAmount,
        CounterCurrency = row.CounterCurrency,
        Line = row.Line,
        EntryLine = row.EntryLine,
        SplitOf = row.SplitOf,
        ImportKey = row.ImportKey,
        Uid = row.Uid,
        Entry = row.Entry ?? row.Uid,
    };

    /// <summary>The uid an account is stored under, taken from its number.</summary>
    public static Guid AccountUid(int number) => NameBased($"trail-account\n{number}");

    /// <summary>The uid a stored record is written under, taken from its family and the path it was imported from, so a reimport reuses the same row.</summary>
    public static Guid RecordUid(string family, string path) => NameBased($"trail-{family}\n{path}");

    /// <summary>The uid of a calendar's connection, taken from the calendar it belongs to.</summary>
    public static Guid CalendarConnectionUid(Guid calendar) => NameBased($"trail-calendar-connection\n{calendar:D}");

    /// <summary>The stable uid of a storage's attachment to a place, taken from the place and the device rather than being drawn fresh.</summary>
    public static Guid StoragePlaceSeenUid(Guid place, string device) => NameBased($"trail-storage-place-seen\n{place:D}\n{device}");

    /// <summary>A stored note as the engine's raw note, its frontmatter parsed back from JSON.</summary>
    public static RawNote Raw(NoteRow note) => new()
    {
        Path = note.Path,
        Title = note.Title,
        Frontmatter = note.FrontmatterJson == null ? null : JsonDocument.Parse(note.FrontmatterJson).RootElement.Clone(),
        Body = note.Body,
    };

    /// <summary>A Culitrail record as an appstore row, its uid the same name-based way an import mirrors a food file.</summary>
    public static RecordRow FoodRow(FoodRecord record) => new()
    {
        Uid = RecordUid(record.Family, record.Path),
        Source = "culitrail",
        Family = record.Family,
        Path = record.Path,
        Json = record.Json,
    };

    /// <summary>The uid a budget is stored under, taken from the path of its note.</summary>
    public static Guid BudgetUid(string path) => RecordUid("budget", path);

    /// <summary>The uid a person or a company is stored under, taken from its kind and path.</summary>
    public static Guid ContactUid(string kind, string path) => RecordUid(kind, path);

    /// <summary>The uid a setting is stored under, taken from its name.</summary>
    public static Guid SettingUid(string name) => NameBased($"trail-setting\n{name}");

    /// <summary>The uid a note's written text is stored under, taken from what the note is about.</summary>
    public static Guid NoteTextUid(string about) => RecordUid("noteText", about);

    /// <summary>The uid the receipts of a ledger entry are stored under.</summary>
    public static Guid ReceiptsUid(Guid entry) => RecordUid("receipts", Receipts.Key(entry));

    /// <summary>The uid the statements of an account are stored under.</summary>
    public static Guid AccountStatementsUid(string about) => RecordUid("accountStatements", about);

    /// <summary>The uid a tax year is stored under.</summary>
    public static Guid TaxYearUid(int year) => RecordUid("taxYear", TaxYears.About(year));

    /// <summary>The uid the documents attached to something are stored under.</summary>
    public static Guid AttachedDocumentsUid(string about) => RecordUid("documents", about);

    /// <summary>A person or company as a contact row, its bill defaults taken from the frontmatter when one is given.</summary>
    public static ContactRow ToRow(this Contact contact, string frontmatter = null) => new()
    {
        Uid = ContactUid(contact.Kind == ContactKind.Person ? "person" : "company", contact.Path),
        Path = contact.Path,
        Account = frontmatter == null ? null : BillDefaults(frontmatter).Account,
        Category = frontmatter == null ? null : BillDefaults(frontmatter).Category,
        Kind = contact.Kind == ContactKind.Person ? "person" : "company",
        Title = contact.Title,
        Description = contact.Description,
        TagsJson = JsonSerializer.Serialize(contact.Tags, Json),
        RolesJson = JsonSerializer.Serialize(contact.Roles, Json),
        SpheresJson = JsonSerializer.Serialize(contact.Spheres, Json),
        Address = contact.Address,
        Website = contact.Website,
        Email = contact.Email,
        Phone = contact.Phone,
        Mobile = contact.Mobile,
    };

    /// <summary>A contact as the engine's value, its title, description and lists read back from the columns a save wrote them to.</summary>
    public static Contact ToContact(this ContactRow row) => new()
    {
        Uid = row.Uid,
        Path = row.Path,
        Account = row.Account,
        Category = row.Category,
        Kind = row.Kind == "person" ? ContactKind.Person : ContactKind.Company,
        Title = row.Title,
        Description = row.Description,
        Tags = JsonSerializer.Deserialize<List<string>>(row.TagsJson, Json) ?? [],
        Roles = JsonSerializer.Deserialize<List<string>>(row.RolesJson, Json) ?? [],
        Spheres = JsonSerializer.Deserialize<List<string>>(row.SpheresJson, Json) ?? [],
        Address = row.Address,
        Website = row.Website,
        Email = row.Email,
        Phone = row.Phone,
        Mobile = row.Mobile,
        GivenName = row.GivenName,
        FamilyName = row.FamilyName,
        JobTitle = row.JobTitle,
        Company = row.Company,
        Birthday = row.Birthday,
        Details = ContactDetails(row.DetailsJson),
        Lists = ContactLists(row.ListsJson),
        Photo = row.Photo,
        OrderDiscount = row.OrderDiscount,
    };

    /// <summary>The account and category a company's note sets in its frontmatter as defaults for its bills; either is null where the note does not set it.</summary>
    public static CompanyDefaults BillDefaults(string frontmatter)
    {
        // Frontmatter that is not valid JSON throws here; only the shape is forgiven, not the
        // syntax.
        using var document = JsonDocument.Parse(frontmatter);
        var root = document.RootElement;
        // Frontmatter that is an array or a scalar sets no defaults instead of failing the lookup.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return CompanyDefaults.None;
        }
        // The account may be written as a string like "4000" or as a number; a string that is not
        // an integer, a number outside int, or any other kind gives null.
        int? account = root.TryGetProperty("account", out var number) && number.ValueKind == JsonValueKind.String && int.TryParse(number.GetString(), out var asText) ? asText
            : number.ValueKind == JsonValueKind.Number && number.TryGetInt32(out var asNumber) ? asNumber
            : null;
        // A blank or whitespace-only category counts as unset, so a note with "category: ' '"
        // yields null rather than an empty default.
        var category = root.TryGetProperty("category", out var named) && named.ValueKind == JsonValueKind.String && named.GetString().Trim().Length > 0
            ? named.GetString().Trim() : null;
        return new CompanyDefaults(account, category);
    }

    /// <summary>A string property of a JSON object, or empty when it is missing or not a string.</summary>
    internal static string StringProperty(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Details are a JSON array of objects with kind, label and value strings.
    /// </summary>
    private static List<ContactDetail> ContactDetails(string json)
    {
        // Broken details JSON reads as no details, so one bad row never blocks loading a contact.
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return [];
            }
            // Only object items count, and an item whose value is missing, not a string or empty
            // is dropped.
            return document.RootElement.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Object)
                .Select(e => new ContactDetail(StringProperty(e, "kind"), StringProperty(e, "label"), StringProperty(e, "value")))
                .Where(d => d.Value.Length > 0)
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Lists are stored as a JSON array of uid strings.
    /// </summary>
    private static List<Guid> ContactLists(string json)
    {
        try
        {
            // Ids that do not parse, and the empty uid, are dropped, and repeats collapse, so
            // ["x", id, id] gives one list.
            return (JsonSerializer.Deserialize<List<string>>(json, Json) ?? [])
                .Select(id => Guid.TryParse(id, out var uid) ? uid : Guid.Empty)
                .Where(uid => uid != Guid.Empty)
                .Distinct()
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The seed folder's options are shared so rows and seed files write and read JSON the same
    /// way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = SeedFolder.Json;

    /// <summary>A budget line under the uid of its place in the budget's note, so reimporting the note reuses the same row.</summary>
    public static Guid BudgetLineUid(string path, int index) => NameBased($"trail-budget-line\n{path}\n{index}");

    /// <summary>A trip line under the uid of its place in the note, so reimporting the note reuses the row rather than duplicating it.</summary>
    public static Guid TripLineUid(string path, string list, int index) => NameBased($"trail-trip-line\n{path}\n{list}\n{index}");

    /// <summary>An imported task line under a uid of its own, in its own namespace.</summary>
    public static Guid ImportedTaskUid(string notePath, int line) => NameBased($"trail-task\n{notePath}\n{line}");

    /// <summary>An imported period entry under a uid of its own, in its own namespace.</summary>
    public static Guid ImportedEntryUid(string periodPath, string section, int position) => NameBased($"trail-entry\n{periodPath}\n{section}\n{position}");

    /// <summary>A uid derived from a name, so the same name always gets the same uid whatever the machine or the day.</summary>
    public static Guid NameBased(string name)
    {
        // The first 16 bytes of a SHA-256 hash of the UTF-8 name become the uid, so the same name
        // gives the same uid on every machine and run.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
        var bytes = hash[..16];
        // Byte 6 is masked to its low nibble and given 0x80 in the high one, which stamps version
        // 8 into the uid; changing this would give every stored row a new uid.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
        // The top two bits of byte 8 are set to 10, the RFC 4122 variant, so the bytes read as a
        // standard name-based uid.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // The bytes are read big-endian, so the uid's text form shows the hash bytes in the order
        // they were hashed.
        return new Guid(bytes, true);
    }

    /// <summary>Linked notes are kept as JSON so they survive the round trip.</summary>
    private static string Links(IReadOnlyList<LinkedNote> links) => JsonSerializer.Serialize(links, Json);
    /// <summary>
    /// A null JSON literal reads back as an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<LinkedNote> Links(string json) => JsonSerializer.Deserialize<List<LinkedNote>>(json, Json) ?? [];

    /// <summary>
    /// Entries take uids from section and position, so the same note reimported overwrites its
    /// schedule and thoughts rows instead of adding copies.
    /// </summary>
    public static PeriodRow ToRow(this Period period) => new()
    {
        Path = period.Path,
        Title = period.Title,
        Level = period.Level,
        FirstDay = period.FirstDay,
        LastDay = period.LastDay,
        Entries =
        [
.. period.Schedule.Select((entry, i) => entry.ToRow(period, "schedule", i)),
.. period.Thoughts.Select((entry, i) => entry.ToRow(period, "thoughts", i)),
        ],
    };

    /// <summary>One entry's row, its uid the same name-based way a periodic note's import names it, so a reimport replaces the same rows; the day is kept in the row's own column too so the entries of a day can be read without unpacking each period's JSON.</summary>
    private static PeriodEntryRow ToRow(this PeriodEntry entry, Period period, string section, int position) => new()
    {
        Uid = ImportedEntryUid(period.Path, section, position),
        PeriodPath = period.Path,
        Day = period.Level == "day" ? period.FirstDay : null,
        Section = section,
        Position = position,
        Kind = entry.Kind,
        Attendance = entry.Attendance,
        Start = entry.Start,
        End = entry.End,
        Text = entry.Text,
        ContextTitle = entry.Context?.Title,
        ContextPath = entry.Context?.Note?.Ref,
        PlaceTitle = entry.Place?.Title,
        PlacePath = entry.Place?.Note?.Ref,
        PersonsJson = Links(entry.Persons),
        Notes = entry.Notes,
        LinksJson = Links(entry.Links),
        LineFrom = entry.Lines.From,
        LineTo = entry.Lines.To,
        Complete = entry.Complete,
    };

    /// <summary>
    /// Position ordering restores the order each section had in the note, whatever order the rows
    /// come back in.
    /// </summary>
    public static Period ToPeriod(this PeriodRow row) => new()
    {
        Path = row.Path,
        Title = row.Title,
        Level = row.Level,
        FirstDay = row.FirstDay,
        LastDay = row.LastDay,
        Schedule = row.Entries.Where(e => e.Section == "schedule").OrderBy(e => e.Position).Select(ToEntry).ToList(),
        Thoughts = row.Entries.Where(e => e.Section == "thoughts").OrderBy(e => e.Position).Select(ToEntry).ToList(),
    };

    /// <summary>
    /// Context and place are rebuilt only when a title was stored; a path without a title is not
    /// enough to bring the link back.
    /// </summary>
    public static PeriodEntry ToEntry(this PeriodEntryRow row) => new()
    {
        Uid = row.Uid,
        Day = row.Day,
        Source = row.Source,
        Calendar = row.Calendar,
        Alert = row.Alert,
        Kind = row.Kind,
        Attendance = row.Attendance,
        Start = row.Start,
        End = row.End,
        Text = row.Text,
        Context = row.ContextTitle == null ? null : new LinkedNote(row.ContextTitle, row.ContextPath == null ? null : new NoteRef(row.ContextPath)),
        Place = row.PlaceTitle == null ? null : new LinkedNote(row.PlaceTitle, row.PlacePath == null ? null : new NoteRef(row.PlacePath)),
        Persons = Links(row.PersonsJson),
        Notes = row.Notes,
        Links = Links(row.LinksJson),
        Lines = new LineRange(row.LineFrom, row.LineTo),
        Complete = row.Complete,
    };

    /// <summary>A task line kept as its own columns, its tags and links as JSON and its day cached from whichever daily note held it.</summary>
    public static TaskRow ToRow(this TaskLine task, string day = null) => new()
    {
        Uid = ImportedTaskUid(task.Path, task.Line),
        NotePath = task.Path,
        Line = task.Line,
        Day = day,
        Raw = task.Raw,
        Status = task.Status,
        StatusChar = task.StatusChar,
        Text = task.Text,
        Priority = task.Priority,
        Created = task.Created,
        Start = task.Start,
        Scheduled = task.Scheduled,
        Due = task.Due,
        Done = task.Done,
        Cancelled = task.Cancelled,
        Recurrence = task.Recurrence,
        TagsJson = JsonSerializer.Serialize(task.Tags, Json),
        LinksJson = Links(task.Links),
    };

    /// <summary>
    /// Time and alert come from the row only; converting a task line to a row never fills them, so
    /// they belong to the database.
    /// </summary>
    public static TaskLine ToTask(this TaskRow row) => new()
    {
        Uid = row.Uid,
        Day = row.Day,
        Path = row.NotePath,
        Line = row.Line,
        Raw = row.Raw,
        Status = row.Status,
        StatusChar = row.StatusChar,
        Text = row.Text,
        Priority = row.Priority,
        Created = row.Created,
        Start = row.Start,
        Scheduled = row.Scheduled,
        Due = row.Due,
        Done = row.Done,
        Cancelled = row.Cancelled,
        Recurrence = row.Recurrence,
        Time = row.Time,
        Alert = row.Alert,
        Tags = JsonSerializer.Deserialize<List<string>>(row.TagsJson, Json) ?? [],
        Links = Links(row.LinksJson),
    };
}
