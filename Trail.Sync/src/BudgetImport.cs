using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;

namespace Trail.Sync;

// The semantic door into the Budgets codec. ImportAsync reads the workbook's parsed book
// and converges the held budgets and their lines in the direction of the sheet, through
// the IRecordWriter seam. Nothing writes to the store here: every mutation goes through
// `writer`.
//
// A line absent from a present budget is deleted; a row always rewrites the line's fields
// as of its position in the sheet.
//
// Lines are matched by (budget, account) in document order: a budget's held lines of an
// account dequeue against the file's rows of that account in sheet order, so each keeps its
// identity and a reorder or a duplicate pair stays stable. A file row with no held partner
// is added stamped with the budget's uid; a held line with no file row is deleted.
public static class BudgetImport
{
    public static async Task<BudgetImportResult> ImportAsync(
        IRecordWriter writer, TrailDb db, BudgetBook book, string? home, CancellationToken cancel = default)
    {
        LedgerData ledger = await Stores.LedgerAsync(db, cancel);
        Dictionary<int, Account> accounts = ledger.Accounts.ToDictionary(a => a.Number);

        // No via account, or one the program can pay through.
        bool Eligible(int? number) => number is null
            || (accounts.TryGetValue(number.Value, out var a) && a.Kind is AccountKind.Asset or AccountKind.Liability);

        // The workbook's book-year lines set aside when the line's account is unknown or
        // its via account is not eligible, and the year's settings row when its via is not;
        // cascaded out of Years below.
        List<BudgetSkip> Excluded(BookYear year)
        {
            // An unknown account is reported ahead of an ineligible via, so each row yields at
            // most one skip.
            List<BudgetSkip> skips = year.Lines
                .Select(l => (l.Row, Trouble: accounts.ContainsKey(l.Line.Account)
                    ? Eligible(l.Line.Via)
                        ? (BudgetTrouble?)null
                        : BudgetTrouble.LineNotRecognised
                    : BudgetTrouble.AccountNotRecognised))
                .Where(t => t.Trouble != null)
                .Select(t => new BudgetSkip(year.Sheet, t.Row, t.Trouble!.Value))
                .ToList();
            if (year.HasVia && !Eligible(year.Via))
                skips.Add(new BudgetSkip("Budgets", year.SettingsRow, BudgetTrouble.LineNotRecognised));
            return skips;
        }

        IReadOnlyList<StoredBudget> held = await Stores.BudgetsAsync(db, cancel);

        // The book's own skips are reported along with the per-year exclusions found below.
        var skipped = new List<BudgetSkip>(book.Skipped);
        var leftOut = new List<int>();
        int created = 0, updated = 0, unchanged = 0, lineCreated = 0, lineUpdated = 0, lineDeleted = 0;

        foreach (BookYear year in book.Years)
        {
            List<BudgetSkip> excluded = Excluded(year);
            skipped.AddRange(excluded);
            // A year is skipped whole, with nothing written for it, when any of its rows is
            // excluded or the book already skipped a row on its sheet. A book-level
            // WorkbookMalformed skip alone does not block the year.
            if (excluded.Count > 0 || book.Skipped.Any(s => s.Sheet == year.Sheet
                && s.Trouble != BudgetTrouble.WorkbookMalformed))
            {
                // Skipped years are still recorded in this list but are never counted in created,
                // updated or unchanged.
                leftOut.Add(year.Year); // cascade: considered, not applied (swallow over reject)
                continue;
            }

            // The first held budget of the same year is the one updated; any later one of that
            // year is left alone.
            StoredBudget? match = held.FirstOrDefault(b => Budget.BudgetYearOf(b.Budget) == year.Year);
            bool changedRow = false;
            Guid uid;
            List<(Guid Uid, double Position, AccountBudgetLine Line)> heldLines;
            if (match is null)
            {
                string title = year.Year.ToString(CultureInfo.InvariantCulture);
                uid = await writer.AddAsync("budget", new Dictionary<string, JsonElement>
                {
                    ["title"] = Json(title),
                    ["period"] = Json(title),
                    // The sheet's currency where it names one, else home.
                    ["currency"] = Json(year.HasCurrency && year.Currency is not null
                        ? year.Currency
                        : home?.Trim().ToUpperInvariant()),
                    ["closedThrough"] = Json(0),
                    ["via"] = Json(year.HasVia ? year.Via : null),
                }, cancel);
                heldLines = new();
                created++;
            }
            else
            {
                uid = match.Uid;
                Dictionary<string, JsonElement> changed = new();
                // The year's currency as the sheet names it.
                if (year.HasCurrency && year.Currency is not null && year.Currency != match.Budget.Currency)
                    changed["currency"] = Json(year.Currency);
                // via follows the sheet wherever the sheet declares it.
                if (year.HasVia && year.Via != match.Budget.Via)
                    changed["via"] = Json(year.Via);
                if (changed.Count > 0)
                {
                    await writer.EditAsync("budget", uid, changed, cancel);
                    changedRow = true;
                }

                // Held lines of this budget in stored order; those left unmatched are deleted.
                heldLines = await HeldAsync(db, match, cancel);
            }

            var queues = heldLines.GroupBy(h => h.Line.Account)
                .ToDictionary(g => g.Key, g => new Queue<(Guid Uid, double Position, AccountBudgetLine Line)>(g));
            var kept = new HashSet<Guid>();
            for (int i = 0; i < year.Lines.Count; i++)
            {
                AccountBudgetLine line = year.Lines[i].Line;
                // Held lines of an account pair with that account's sheet rows first-come,
                // first-served. For example, held lines A1 and A2 against sheet rows A, B, A give
                // A1 to row 0, a new line for row 1, and A2 to row 2.
                if (queues.TryGetValue(line.Account, out var q) && q.TryDequeue(out var h))
                {
                    kept.Add(h.Uid);
                    // The sheet index i becomes the line's position. A row that only moved
                    // compares unequal on "position" alone.
                    Dictionary<string, JsonElement> changed = Trail.Data.BudgetLines.Fields(Merge(h.Line, line, year), i);
                    Dictionary<string, JsonElement> was = Trail.Data.BudgetLines.Fields(h.Line, h.Position);
                    Dictionary<string, JsonElement> diff = changed
                        .Where(f => !Same(was[f.Key], f.Value)).ToDictionary(f => f.Key, f => f.Value);
                    if (diff.Count > 0)
                    {
                        await writer.EditAsync("budgetLine", h.Uid, diff, cancel);
                        // A position-only edit still marks the budget changed but does not count
                        // as a line update.
                        if (diff.Keys.Any(k => k != "position")) lineUpdated++;
                        changedRow = true;
                    }
                }
                else
                {
                    Dictionary<string, JsonElement> fields = Trail.Data.BudgetLines.Fields(line, i);
                    // The budget uid is stamped after Fields, so the new line always carries this
                    // year's budget, including a budget created just above.
                    fields["budget"] = Json(uid);
                    await writer.AddAsync("budgetLine", fields, cancel);
                    lineCreated++;
                    changedRow = true;
                }
            }
            // Deletes run only after every row has been matched, so a held line is removed only
            // when no row of its account was left to claim it.
            foreach (var h in heldLines.Where(h => !kept.Contains(h.Uid)))
            {
                await writer.DeleteAsync("budgetLine", h.Uid, cancel);
                lineDeleted++;
                changedRow = true;
            }

            // Budgets created in this run are counted by created only, never as updated or
            // unchanged.
            if (match is not null) { if (changedRow) updated++; else unchanged++; }
        }

        return new(created, updated, unchanged, lineCreated, lineUpdated, lineDeleted, leftOut, skipped);
    }

    // A budget's held lines, stored order, each with its uid and order field — the shape
    // the codec rewrites from.
    private static async Task<List<(Guid Uid, double Position, AccountBudgetLine Line)>> HeldAsync(
        TrailDb db, StoredBudget budget, CancellationToken cancel)
    {
        string json = await db.Records.AsNoTracking().Where(r => r.Uid == budget.Uid).Select(r => r.Json).FirstAsync(cancel);
        var pos = Trail.Data.BudgetLines.Of(json).ToDictionary(l => l.Uid, l => l.Position);
        // LineIds and Lines are paired by index. A line whose uid is missing from the record's
        // JSON gets position 0.
        return budget.LineIds.Zip(budget.Budget.Lines)
            .Select(p => (p.First, pos.GetValueOrDefault(p.First), p.Second)).ToList();
    }

    // What survives of the held line over the file's: the file owns the fields the year
    // names; overrides outside the year's months stay held.
    private static AccountBudgetLine Merge(AccountBudgetLine held, AccountBudgetLine sheet, BookYear year)
    {
        // Held overrides for months outside the year are kept, and the sheet's overrides for the
        // year's months replace the rest. With year months 1 to 6, held overrides {3, 9} and sheet
        // overrides {4}, the result is {9, 4}. The held override for month 3 is dropped because it
        // falls inside the year and the sheet does not name it.
        var overrides = held.Overrides.Where(o => !year.Months.Contains(o.Key))
            .Concat(sheet.Overrides.Where(o => year.Months.Contains(o.Key)))
            .ToDictionary(o => o.Key, o => o.Value);
        // Only fields the year declares come from the sheet; every other field keeps its held
        // value.
        return held with
        {
            Amount = year.Fields.Contains("amount") ? sheet.Amount : held.Amount,
            Rhythm = year.Fields.Contains("rhythm") ? sheet.Rhythm : held.Rhythm,
            StartMonth = year.Fields.Contains("startMonth") ? sheet.StartMonth : held.StartMonth,
            FromMonth = year.Fields.Contains("fromMonth") ? sheet.FromMonth : held.FromMonth,
            ToMonth = year.Fields.Contains("toMonth") ? sheet.ToMonth : held.ToMonth,
            Via = year.Fields.Contains("via") ? sheet.Via : held.Via,
            Note = year.Fields.Contains("note") ? sheet.Note : held.Note,
            Overrides = year.Fields.Contains("overrides") ? overrides : held.Overrides,
        };
    }

    // Integer-vs-double number forms compare by value.
    private static bool Same(JsonElement a, JsonElement b)
        => a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number
            ? a.GetDecimal() == b.GetDecimal()
            : JsonElement.DeepEquals(a, b);

    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
}
