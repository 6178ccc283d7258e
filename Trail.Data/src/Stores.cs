// The TRAIL side of the database.

using Microsoft.EntityFrameworkCore;
using Trail.Engine.Food;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Engine.Para;
using Trail.Engine.People;
using Trail.Engine.Plan;
using Trail.Engine.Seed;
using Trail.Engine.Text;
using Trail.Engine.Travel;

namespace Trail.Data;

public static partial class Stores
{
    // The trip families a TRAIL.db carries.
    private static readonly string[] TravelFamilies =
    [
        "trip", "booking", "country", "state", "city", "place", "vehicle", "excursion",
    ];

    /// <summary>
    /// The ledger as the loader builds it — accounts and journals, journals in path order and
    /// lines in line order.
    /// </summary>
    public static async Task<LedgerData> LedgerAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var accounts = await db.Accounts.AsNoTracking().OrderBy(a => a.Number).ToListAsync(cancel);
        var journals = await db.Journals.AsNoTracking().Include(j => j.Postings).OrderBy(j => j.Path).ToListAsync(cancel);
        // Postings are ordered by line, and their Id breaks ties, so equal line numbers still come
        // out in a fixed order.
        return new LedgerData(
            accounts.Select(Mapping.ToAccount).ToList(),
            journals.Select(j => new Journal(j.Path, j.Title,
                j.Postings.OrderBy(p => p.Line).ThenBy(p => p.Id).Select(Mapping.ToPosting).ToList())).ToList());
    }

    /// <summary>
    /// The budget plans with their lines attached, in year order.
    /// </summary>
    public static async Task<IReadOnlyList<StoredBudget>> BudgetsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "nodatrail" && r.Family == "budget").ToListAsync(cancel);
        return rows.Select(r =>
        {
            var budget = Read<AccountBudget>(r.Json);
            var lines = new List<Guid>();
            // Only the first part of each budget line is kept, in the order BudgetLines yields it.
            foreach (var l in BudgetLines.Of(r.Json)) lines.Add(l.Item1);

            return new StoredBudget(r.Uid, r.Path, budget, lines);
        })
        .OrderBy(b => Budget.BudgetYearOf(b.Budget).GetValueOrDefault()).ToList();
    }

    public static Task<IReadOnlyList<Stored<Bill>>> BillsAsync(this TrailDb db, CancellationToken cancel = default)
        => db.FamilyAsync<Bill>("bill", cancel);

    public static Task<IReadOnlyList<Stored<Purchase>>> PurchasesAsync(this TrailDb db, CancellationToken cancel = default)
        => db.FamilyAsync<Purchase>("purchase", cancel);

    public static Task<IReadOnlyList<Stored<RecurringCost>>> RecurringAsync(this TrailDb db, CancellationToken cancel = default)
        => db.FamilyAsync<RecurringCost>("recurring", cancel);

    /// <summary>
    /// Everyone the money pages can credit — companies first, so a company keeps a title it
    /// shares with anyone else.
    /// </summary>
    public static async Task<IReadOnlyList<Counterparty>> CounterpartiesAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Contacts.AsNoTracking()
            .Select(c => new { c.Kind, c.Title, c.Account, c.Category, c.OrderDiscount })
            .ToListAsync(cancel);

        // Companies sort to the front before the title dedupe, so a company keeps a title it
        // shares with a person; titles are then compared without case, and the final order is by
        // current culture.
        return rows.OrderBy(c => c.Kind == "company" ? 0 : 1).DistinctBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .Select(c => new Counterparty(c.Title, c.Kind, new CompanyDefaults(c.Account, c.Category), c.OrderDiscount))
            .ToList().OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// A record goes in carrying where it lives — the row's Path, whatever its Json says.
    /// </summary>
    private static T ReadPara<T>(RecordRow row) where T : class
        => Read<T>(row.Json) switch
        {
            // The row's Path replaces whatever path the Json carries, so a moved note reads at its
            // current place.
            ParaArea a => (T)(object)(a with { Path = row.Path }),
            ParaGoal g => (T)(object)(g with { Path = row.Path }),
            ParaProject p => (T)(object)(p with { Path = row.Path }),
            ParaResource x => (T)(object)(x with { Path = row.Path }),
            var value => value,
        };

    /// <summary>
    /// The brief read that headlines a PARA note's page.
    ///
    /// The record's summary wins when it has one, decided by key presence, so a
    /// present-but-blank summary cannot fall through to the block; otherwise the note's
    /// marked block speaks.
    /// </summary>
    public static async Task<string> ParaSummaryAsync(this TrailDb db, string path, CancellationToken cancel = default)
    {
        var record = await db.Records.AsNoTracking().Where(r => r.Path == path).Select(r => r.Json).FirstOrDefaultAsync(cancel);
        // Only a summary key that holds a string counts, so an empty string still wins over the
        // block, while a number or null falls through to the block.
        if (record is not null && SummaryOf(record) is { } brief)
        {
            return brief;
        }
        // A note without a record never carries a table summary; only the block can speak.
        var note = await db.Notes.AsNoTracking().Where(n => n.Path == path).Select(n => n.Body).FirstOrDefaultAsync(cancel);
        // A path with neither a summary nor a note reads as an empty string, not null.
        return note is null ? "" : SummaryBlock.ReadSummary(note);
    }

    /// <summary>The prose of a note the owner wrote — what programs did not write.</summary>
    public static async Task<string> OwnTextAsync(this TrailDb db, string path, CancellationToken cancel = default)
    {
        // An empty or null path short-circuits before any query.
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }
        var body = await db.Notes.AsNoTracking().Where(n => n.Path == path).Select(n => n.Body).FirstOrDefaultAsync(cancel);
        if (body is null)
        {
            return "";
        }
        var scheduled = new List<(int, int, string)>();
        // The period's schedule and thoughts name the lines a program wrote into the note.
        var period = await db.Records.AsNoTracking()
            .Where(r => r.Path == path && r.Family == "period")
            .Select(r => r.Json)
            .FirstOrDefaultAsync(cancel);
        if (period is not null)
        {
            using var document = System.Text.Json.JsonDocument.Parse(period);
            foreach (var key in new[] { "schedule", "thoughts" })
            {
                if (document.RootElement.TryGetProperty(key, out var entries) && entries.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var entry in entries.EnumerateArray())
                    {
                        if (entry.TryGetProperty("lines", out var range) && range.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var text = entry.TryGetProperty("text", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() ?? "" : "";
                            // An entry with a lines object but no integer from or to throws here;
                            // only entries without a lines object are skipped.
                            scheduled.Add((range.GetProperty("from").GetInt32(), range.GetProperty("to").GetInt32(), text));
                        }
                    }
                }
            }
        }
        var lines = await db.Lines.AsNoTracking()
            .Where(l => l.Path == path && l.Family == "task")
            .Select(l => new { l.Line, l.Json })
            .ToListAsync(cancel);
        foreach (var row in lines)
        {
            using var json = System.Text.Json.JsonDocument.Parse(row.Json);
            var root = json.RootElement;
            var text = root.TryGetProperty("raw", out var raw) && raw.ValueKind == System.Text.Json.JsonValueKind.String ? raw.GetString() ?? "" : "";
            // A task row covers just its own line, so its range ends one past it: a task on line 7
            // becomes 7 to 8.
            scheduled.Add((row.Line, row.Line + 1, text));
        }
        if (scheduled.Count == 0)
        {
            // With nothing scheduled there are no lines to cut out, so the whole body goes through
            // unchanged.
            return OwnText.Of(body);   // a note with no lines to shift
        }
        // What the note holds now need not be what the rows were made from — if the two disagree
        // the prose is withheld rather than shown with the schedule cut in the wrong place.
        var offset = OwnText.Offset(body, scheduled.Select(r => (r.Item1, r.Item3)));
        if (offset is null)
        {
            return "";
        }
        // Every range moves by the same offset, so a note that grew by two lines at the top turns
        // a row for lines 10 to 12 into one for lines 12 to 14 when the offset is minus two.
        return OwnText.Of(body, [.. scheduled.Select(r => (r.Item1 - offset.Value, r.Item2 - offset.Value))]);
    }

    /// <summary>The record's summary, when it holds one as text.</summary>
    public static string? SummaryOf(string json)
    {
        // The Json must parse, and a malformed record throws rather than reading as having no
        // summary.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("summary", out var summary) && summary.ValueKind == System.Text.Json.JsonValueKind.String
            ? summary.GetString()
            : null;
    }

    /// <summary>The area titles, alphabetically.</summary>
    public static async Task<IReadOnlyList<string>> AreaTitlesAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var para = await db.ParaAsync(cancel);
        return para.Board.Areas.Select(area => area.Title).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static async Task<IReadOnlyList<Stored<T>>> FamilyAsync<T>(this TrailDb db, string family, CancellationToken cancel)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "nodatrail" && r.Family == family).ToListAsync(cancel);
        return rows.Select(r => new Stored<T>(r.Uid, r.Path, Read<T>(r.Json))).ToList();
    }

    /// <summary>
    /// A Json literal null deserialises to null, and that throws here rather than passing on an
    /// empty record; malformed Json throws from the serializer itself.
    /// </summary>
    private static T Read<T>(string json)
        => System.Text.Json.JsonSerializer.Deserialize<T>(json, SeedFolder.Json)
            ?? throw new InvalidOperationException("An empty " + typeof(T).Name + " record.");

    /// <summary>
    /// The companies whose notes say they are a payment provider.
    /// </summary>
    public static async Task<IReadOnlyList<string>> PaymentProvidersAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var companies = await db.Contacts.AsNoTracking()
            .Where(c => c.Kind == "company").Select(c => new { c.Path, c.Title }).ToListAsync(cancel);
        var paths = companies.Select(c => c.Path).ToList();
        var notes = await db.Notes.AsNoTracking()
            .Where(n => paths.Contains(n.Path) && n.FrontmatterJson != null)
            .ToDictionaryAsync(n => n.Path, n => n.FrontmatterJson!, cancel);
        // Companies with no frontmatter never appear in the dictionary, so they are never
        // providers.
        return [.. companies.Where(c => notes.TryGetValue(c.Path, out var j) && ReadsAsYes(j!, "paymentProvider")).Select(c => c.Title)];
    }

    private static bool ReadsAsYes(string frontmatter, string property)
    {
        using var json = System.Text.Json.JsonDocument.Parse(frontmatter);
        return json.RootElement.TryGetProperty(property, out var value) && value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.Number => value.GetDouble() != 0,
            System.Text.Json.JsonValueKind.String => !new[] { "false", "no", "nein", "0", "" }
                .Contains(value.GetString()!.Trim().ToLowerInvariant()),
            _ => false,
        };
    }

    /// <summary>
    /// The trips, newest departure first — the whole travel list, for searching and picking.
    /// </summary>
    public static async Task<IReadOnlyList<Trip>> TripsAsync(this TrailDb db, string today, CancellationToken cancel = default)
    {
        var board = (await db.TravelAsync(today, cancel)).Board;
        // Departures compare as ordinal strings, so ISO dates sort by time; trips without a
        // departure sort as an empty string and so come last.
        return board.Trips.OrderByDescending(trip => trip.Departure ?? "", StringComparer.Ordinal).ToList();
    }

    /// <summary>What the Restaurants picker draws from.</summary>
    public static async Task<StoredFood> FoodAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking().Where(r => r.Source == "culitrail").ToListAsync(cancel);
        // The reader is handed every note that could be an order, keyed on the one field an
        // order carries.
        var notes = (await db.Notes.AsNoTracking().Where(n => n.FrontmatterJson != null && n.FrontmatterJson.Contains("\"company\"")).ToListAsync(cancel))
            .Select(Mapping.Raw);
        return new StoredFood(
            FoodBoard.From(rows.Select(r => new FoodRecord(r.Family, r.Path, r.Json)), notes),
            rows.ToDictionary(r => r.Path, r => r.Uid, StringComparer.Ordinal));
    }

    /// <summary>
    /// The meal orders as purchases.
    ///
    /// The orders come from one database; the categories come from the contacts of another,
    /// which may be the same one.
    /// </summary>
    public static Task<IReadOnlyList<Stored<Purchase>>> MealPurchasesAsync(this TrailDb db, CancellationToken cancel = default)
        => db.MealPurchasesAsync(db, cancel);

    public static async Task<IReadOnlyList<Stored<Purchase>>> MealPurchasesAsync(this TrailDb db, TrailDb contacts, CancellationToken cancel = default)
    {
        var food = await db.FoodAsync(cancel);
        if (food.Board.Orders.Count == 0)
        {
            return [];
        }

        var fromContacts = await contacts.Contacts.AsNoTracking().Where(c => c.Category != null).Select(c => new { c.Title, c.Category }).ToListAsync(cancel);
        // Titles repeat across contacts, so only the first of each title is kept, without regard
        // to case; ToDictionary would throw on a duplicate key otherwise.
        var categories = fromContacts.DistinctBy(c => c.Title, StringComparer.OrdinalIgnoreCase).ToDictionary(c => c.Title, c => c.Category!, StringComparer.OrdinalIgnoreCase);
        // Orders whose path has no culitrail record are dropped, since the stored purchase needs
        // that record's Uid.
        return food.Board.Orders.Where(o => food.Ids.ContainsKey(o.Path)).Select(o => new Stored<Purchase>(food.Ids[o.Path], o.Path, FoodOrders.AsPurchase(food.Board, o, o.CompanyTitle is { } t && categories.GetValueOrDefault(t) is { } c ? c : null))).ToList();
    }

    /// <summary>
    /// The bookings that carry a posting, keyed by that posting, each with the path of the
    /// trip it belongs to.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, PaidBooking>> PaidBookingsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "apertrail" && (r.Family == "booking" || r.Family == "trip"))
            .OrderBy(r => r.Path)
            .ToListAsync(cancel);
        // The trip a booking belongs to, by its title.
        var tripByTitle = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows.Where(r => r.Family == "trip"))
        {
            // Rows are in path order, so when two trips share a title the one with the earlier
            // path keeps it.
            tripByTitle.TryAdd(Stores.Read<Trip>(row.Json).Title, row.Path);
        }
        var paid = new Dictionary<Guid, PaidBooking>();
        // The posting text check skips parsing bookings that cannot carry one; a booking that only
        // names the word elsewhere is still parsed and then dropped when Posting is null.
        foreach (var row in rows.Where(r => r.Family == "booking" && r.Json.Contains("\"posting\"", StringComparison.Ordinal)))
        {
            var booking = Stores.Read<TravelBooking>(row.Json) with { Path = row.Path };
            if (booking.Posting is { } posting)
            {
                // A posting claimed by two bookings stays with the first in path order; a booking
                // whose trip title matches no trip gets a null trip path.
                paid.TryAdd(posting, new PaidBooking(booking, booking.TripTitle is { } title ? tripByTitle.GetValueOrDefault(title) : null));
            }
        }
        return paid;
    }

    /// <summary>
    /// Every trip as last written, each carrying its status as it reads today.
    /// </summary>
    public static async Task<IReadOnlyList<Trip>> PlannedTripsAsync(this TrailDb db, string today, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "apertrail" && r.Family == "trip")
            .OrderBy(r => r.Path)
            .ToListAsync(cancel);
        return new List<Trip>(rows.Select(r => Stores.Read<Trip>(r.Json) with { Path = r.Path })
            .Select(t => t with { EffectiveStatus = TravelStatuses.Effective(t.TravelStatus, t.Departure, t.Return, today) }));
    }

    /// <summary>All periods, or one level of them.</summary>
    public static async Task<IReadOnlyList<Period>> PeriodsAsync(this TrailDb db, string? level = null, CancellationToken cancel = default)
    {
        var query = db.Periods.AsNoTracking().Include(p => p.Entries).AsQueryable();
        if (level is not null)
        {
            query = query.Where(p => p.Level == level);
        }
        // Periods sharing a first day are ordered by path, so the result order stays fixed.
        var rows = await query.OrderBy(p => p.FirstDay).ThenBy(p => p.Path).ToListAsync(cancel);
        return rows.Select(row => Mapping.ToPeriod(row)).ToList();
    }

    /// <summary>The day's period, if one exists.</summary>
    public static async Task<Period?> DayAsync(this TrailDb db, string isoDay, CancellationToken cancel = default)
    {
        var row = await db.Periods.AsNoTracking().Include(p => p.Entries)
            .Where(p => p.Level == "day" && p.FirstDay == isoDay)
            .OrderBy(p => p.Path)
            .FirstOrDefaultAsync(cancel);
        return row is null ? null : Mapping.ToPeriod(row);
    }

    /// <summary>The task index — every `- [ ] …` anywhere in the notes, on any page.</summary>
    public static async Task<IReadOnlyList<TaskLine>> TasksAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Tasks.AsNoTracking().OrderBy(t => t.NotePath).ThenBy(t => t.Line).ToListAsync(cancel);
        return new List<TaskLine>(rows.Select(row => Mapping.ToTask(row)));
    }

    public static async Task<IReadOnlyList<ExchangeRate>> ExchangeRatesAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var uid = Mapping.SettingUid(ExchangeRatesSetting);
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Uid == uid, cancel);
        if (row is null)
        {
            return [];
        }
        try
        {
            // A stored value that is not valid Json for the rate list reads as no rates, just like
            // a missing setting.
            return System.Text.Json.JsonSerializer.Deserialize<List<ExchangeRate>>(row.ValueJson, SettingJson) ?? [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    public const string ExchangeRatesSetting = "exchangeRates";
    public const string FinanceDocumentsOutsideSetting = "financeDocumentsOutside";

    /// <summary>
    /// Whether the finance documents live outside the vault, as the stored setting says; no
    /// setting, or one that does not read, answers no.
    /// </summary>
    public static bool FinanceDocumentsOutside(this TrailDb db)
    {
        var uid = Mapping.SettingUid(FinanceDocumentsOutsideSetting);
        var row = db.Settings.AsNoTracking().FirstOrDefault(s => s.Uid == uid);
        if (row is null)
        {
            return false;
        }
        try
        {
            // This reads with the default serializer options, not SettingJson; a Json null reads
            // as false.
            return System.Text.Json.JsonSerializer.Deserialize<bool?>(row.ValueJson) ?? false;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    public static readonly System.Text.Json.JsonSerializerOptions SettingJson = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static async Task<IReadOnlyList<Contact>> ContactsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Contacts.AsNoTracking().ToListAsync(cancel);
        // Kind is sorted with the default string comparer, and titles within a kind with
        // current-culture, case-blind order.
        return rows.Select(row => Mapping.ToContact(row)).OrderBy(c => c.Kind).ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
