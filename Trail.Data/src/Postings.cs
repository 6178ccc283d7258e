using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// Writes single-entry postings - the ones the UI makes by hand, one per save.
/// </summary>
public static class Postings
{
    /// <summary>
    /// Saves one posting, after checking it against the accounts, to the journal its title names.
    ///
    /// If that journal does not exist yet, it is created at the path <see cref="JournalPathFor"/> chooses
    /// from the journal paths already stored; with no journals at all that is Journal/{year}/{month}.md.
    /// </summary>
    public static async Task<Trail.Engine.Ledger.Posting> AddPostingAsync(this TrailDb db,
        Trail.Engine.Ledger.PostingDraft draft, CancellationToken cancel = default)
    {
        var accounts = (await db.Accounts.AsNoTracking().ToListAsync(cancel))
            .Select(Mapping.ToAccount).ToList();
        // Every check runs before anything is added, so a rejected draft leaves the context
        // unchanged.
        var problems = draft.Problems(accounts);
        if (problems.Count > 0)
            throw new ArgumentException(
                "The posting cannot be saved: " + string.Join(", ", problems) + ".", nameof(draft));

        var title = draft.JournalTitle;
        var journalRow = await db.Journals.FirstOrDefaultAsync(j => j.Title == title, cancel);
        if (journalRow is null)
        {
            // Every stored journal path is loaded so the new file lands next to the existing
            // layout.
            var paths = await db.Journals.Select(j => j.Path).ToListAsync(cancel);
            journalRow = new JournalRow { Path = JournalPathFor(title, paths), Title = title };
            db.Journals.Add(journalRow);
        }

        var posting = draft.ToPosting();
        // Version 7 GUIDs carry a timestamp, so posting ids sort roughly by creation time.
        db.Postings.Add(Mapping.ToRow(posting, journalRow.Path, Guid.CreateVersion7()));
        // One save writes the new journal row, if any, together with the posting.
        await db.SaveChangesAsync(cancel);
        return posting;
    }

    /// <summary>
    /// <para>Where a journal named <paramref name="month"/> (yyyy-MM) is filed, given the paths that
    /// already exist.</para>
    /// <para>If a path already lies in a <c>/{year}/</c> folder, the journal goes into that folder.
    /// Otherwise the ordinally last existing path is taken, and the journal goes into a year folder
    /// beside that path's folder (or under it, when the folder is at the top). With no paths at all it
    /// goes to <c>Journal/{year}/{month}.md</c>.</para>
    /// </summary>
    public static string JournalPathFor(string month, IReadOnlyCollection<string> existing)
    {
        // The first four characters are taken as the year, so the month must be at least four
        // characters long.
        var year = month[..4];

        // Substring test with the slashes included, so "2024" matches only as a whole folder name,
        // not inside "12024".
        var inYear = existing.FirstOrDefault(p => p.Contains($"/{year}/", StringComparison.Ordinal));
        if (inYear is not null)
        {
            var dir = inYear[..inYear.LastIndexOf('/')];
            return $"{dir}/{month}.md";
        }

        // Ordinal order makes the choice independent of culture; for year-named folders the last
        // path is usually the newest year.
        var sibling = existing.Order(StringComparer.Ordinal).LastOrDefault();
        if (sibling is null) return $"Journal/{year}/{month}.md";

        if (!sibling.Contains('/')) return $"{year}/{month}.md";
        var folder = sibling[..sibling.LastIndexOf('/')];                       // .../<year>
        var parent = folder.Contains('/') ? folder[..folder.LastIndexOf('/')] : folder;
        // With "Books/2023/2023-12.md" and month "2024-01", folder is "Books/2023", parent is
        // "Books", and the result is "Books/2024/2024-01.md".
        return $"{parent}/{year}/{month}.md";
    }
}
