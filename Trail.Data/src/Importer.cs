/*
 * Loads one parsed seed folder into an empty database inside a single transaction. It adds notes,
 * raw records per source family, food records taken from the notes, line entries, and accounts and
 * journals from the ledger data. It also adds periods, tasks dated by their day period, contacts
 * with their note frontmatter, and a final import row. Rows are only tracked until
 * SaveChangesAsync, and commit follows it, so an exception anywhere earlier leaves the database as
 * it was. The returned summary carries the counts gathered along the way.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Food;
using Trail.Engine.Ledger;
using Trail.Engine.People;
using Trail.Engine.Plan;
using Trail.Engine.Seed;
using Trail.Engine.Travel;

namespace Trail.Data;

/// <summary>Writes one parsed seed into an empty database.</summary>
/// <remarks>
/// One transaction for the whole file.
/// </remarks>
public static class Importer
{
    public static async Task<ImportSummary> ImportAsync(
        TrailDb db, SeedFolder folder, DateTimeOffset now, CancellationToken cancel = default)
    {
        // Either existing notes or existing accounts count as a prior import, so both tables must
        // be empty.
        if (await db.Notes.AnyAsync(cancel))
            throw new InvalidOperationException("The database already holds an import; start from an empty one.");

        if (await db.Accounts.AnyAsync(cancel))
            throw new InvalidOperationException("The database already holds a chart of accounts; start from an empty one.");

        // Disposing the transaction without reaching CommitAsync rolls it back.
        await using var transaction = await db.Database.BeginTransactionAsync(cancel);

        var records = 0;

        db.Notes.AddRange(folder.Manifest.Notes.Select(note => new NoteRow
        {
            Path = note.Path, Title = note.Title,
            FrontmatterJson = note.Frontmatter?.GetRawText(), Body = note.Body,
        }));

        foreach (var (source, file) in folder.Sections)
        foreach (var (family, entries) in file.Families)
        {
            // This counter also takes the food records below, but not line entries, which are
            // tallied separately and kept out of the import row.
            records += entries.Count;

            // Only nodatrail budget and apertrail trip records are passed through their line
            // namers with their path; every other record keeps its raw JSON text.
            db.Records.AddRange(entries.Select(entry => new RecordRow
            {
                Uid = Mapping.RecordUid(family, entry.Path), Source = source, Family = family,
                Path = entry.Path,
                Json = source switch
                {
                    "nodatrail" when family == "budget" => BudgetLines.Name(entry.Path, entry.Record.GetRawText()),
                    "apertrail" when family == "trip" => TripLines.Name(entry.Path, entry.Record.GetRawText()),

                    _ => entry.Record.GetRawText(),
                },
            }));
        }

        // Food has no family of its own: it sits in the notes next to everything else.
        var food = FoodBoard.Records(folder.Manifest.Notes);

        records += food.Count;
        db.Records.AddRange(food.Select(Mapping.FoodRow));

        // The lines ride in their own table.
        var lines = 0;

        // A section with no Lines map adds nothing.
        foreach (var (source, file) in folder.Sections)
        foreach (var (family, entries) in file.Lines ?? new Dictionary<string, IReadOnlyList<LineEntry>>())
        {
            lines += entries.Count;
            db.Lines.AddRange(entries.Select(entry => new LineRow
            {
                Source = source, Family = family, Path = entry.Path, Line = entry.Line,
                Json = entry.Record.GetRawText(),
            }));
        }

        var ledger = LedgerData.From(folder);
        // Account entries are keyed by their account number, so two entries with the same number
        // make ToDictionary throw. An account with no matching entry gets a null path.
        var accountPaths = folder.Family("nodatrail", "account")
            .ToDictionary(entry => entry.Record.GetProperty("account").GetProperty("number").GetInt32(),
                entry => entry.Path);

        db.Accounts.AddRange(ledger.Accounts.Select(account => Mapping.ToRow(account,
            accountPaths.GetValueOrDefault(account.Number))));

        db.Journals.AddRange(ledger.Journals.Select(journal => new JournalRow
        {
            Path = journal.Path, Title = journal.Title,
            Postings = journal.Postings.Select(posting => Mapping.ToRow(posting, journal.Path)).ToList(),
        }));

        var trips = Trip.From(folder);
        var periods = Period.From(folder);

        db.Periods.AddRange(periods.Select(Mapping.ToRow));

        var tasks = TaskLine.From(folder);
        // A task whose path matches no day period gets the default value instead of a first day.
        var days = periods.Where(p => p.Level == "day")
            .ToDictionary(p => p.Path, p => p.FirstDay, StringComparer.Ordinal);

        db.Tasks.AddRange(tasks.Select(task => Mapping.ToRow(task, days.GetValueOrDefault(task.Path))));

        var contacts = Contact.From(folder);

        // Every note under Humans/ must carry frontmatter, because reading Value on a missing one
        // throws.
        var frontmatter = folder.Manifest.Notes
            .Where(note => note.Path.StartsWith("Humans/", StringComparison.Ordinal))
            .ToDictionary(note => note.Path, note => note.Frontmatter!.Value.GetRawText(), StringComparer.Ordinal);

        db.Contacts.AddRange(contacts.Select(contact => Mapping.ToRow(contact,
            frontmatter.GetValueOrDefault(contact.Path))));

        // Sources holds one line per header, manifest first, each in the form source@version
        // generatedAt. The "O" format gives a culture-independent round-trip timestamp.
        db.Imports.Add(new ImportRow
        {
            ImportedAt = now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Sources = string.Join('\n', new SeedHeader[] { folder.Manifest }.Concat(folder.Sections.Values)
                .Select(file => $"{file.Source}@{file.SourceVersion} {file.GeneratedAt}")),
            Notes = folder.Manifest.Notes.Count,
            Records = records,
        });

        await db.SaveChangesAsync(cancel);
        await transaction.CommitAsync(cancel);

        // Trips are only counted for the summary here.
        return new ImportSummary(
            folder.Manifest.Notes.Count, records, ledger.Accounts.Count, ledger.Postings.Count, trips.Count)
        {
            Lines = lines, Periods = periods.Count, Tasks = tasks.Count, Contacts = contacts.Count,
        };
    }
}
