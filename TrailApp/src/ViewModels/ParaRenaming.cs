using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.Para;
using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>Renaming one PARA record and carrying its new name through
/// everything that names it — the records holding a copy of its title,
/// markdown links that use its old title, and its attachment folder.</summary>
/// <param name="Records">How many other records were resaved to carry the
/// new title; the title edit itself is not counted.</param>
/// <param name="Texts">How many texts had a link to the old title
/// rewritten.</param>
/// <param name="Folder">What happened to the document folder on disk — see
/// <see cref="FolderOutcome"/>.</param>
public sealed record RenameOutcome(int Records, int Texts, FolderOutcome Folder);

public static class ParaRenaming
{
    /// <summary>Renames a record and carries the new title through everything
    /// that names it — the title itself, the copies of it held by other
    /// records, the links inside texts, and the record's attachment
    /// folder.</summary>
    public static async Task<RenameOutcome> RenameAsync(
        TrailDb db, IRecordWriter writer, ParaFamily family, Guid uid, string from, string to,
        string attachmentsRoot)
    {
        int records = 0;
        async Task Write(string entity, Guid id, params (string Field, JsonElement Value)[] fields)
        {
            await writer.EditAsync(entity, id, Fields(fields));
            records++;
        }

        var para = await Stores.ParaAsync(db);
        // A uid with no path falls back to an empty path, which is handed on to the link rewrite
        // as is.
        string path = para.Ids.FirstOrDefault(pair => pair.Value == uid).Key ?? "";
        var board = para.Board;
        // The title is written first and then the counter is reset, so the outcome's record count
        // leaves the title edit out.
        await writer.EditAsync(ParaSheetViewModel.EntityOf(family), uid, Fields(("title", Writes.Json(to))));
        records = 0;

        // Throws if a board note's path has no id; every note that reaches this point is expected
        // to have one.
        Guid notePath(string notePath) => para.Ids[notePath];
        // Matching goes through title folding, not plain equality, so copies that differ from the
        // old title only in the way TitlesMatch allows are still carried over.
        bool id(string title) => Trail.Engine.Text.CaseFold.TitlesMatch(title, from);
        switch (family)
        {
            case ParaFamily.Area:
                // Areas are named by title on everything that belongs to
                // them — the goal, project and resource notes' AreaTitle
                // frontmatter, and every bill, purchase and recurring cost's
                // own AreaTitle — so a rename here has to write all of them.
                foreach (var goal in board.Goals.Where(g => id(g.Note.AreaTitle)))
                {
                    await Write("goal", notePath(goal.Path), ("note.areaTitle", Writes.Json(to)));
                }

                foreach (var project in board.Projects.Where(p => id(p.Note.AreaTitle)))
                {
                    await Write("project", notePath(project.Path), ("note.areaTitle", Writes.Json(to)));
                }

                foreach (var resource in board.Resources.Where(r => id(r.Note.AreaTitle)))
                {
                    await Write("resource", notePath(resource.Path), ("note.areaTitle", Writes.Json(to)));
                }

                var bills = await Stores.BillsAsync(db);
                foreach (var bill in bills.Where(b => id(b.Record.AreaTitle)))
                {
                    await Write("bill", bill.Uid, ("areaTitle", Writes.Json(to)));
                }

                var purchases = await Stores.PurchasesAsync(db);
                foreach (var purchase in purchases.Where(p => id(p.Record.AreaTitle)))
                {
                    await Write("purchase", purchase.Uid, ("areaTitle", Writes.Json(to)));
                }

                var recurring = await Stores.RecurringAsync(db);
                foreach (var cost in recurring.Where(r => id(r.Record.AreaTitle)))
                {
                    await Write("recurring", cost.Uid, ("areaTitle", Writes.Json(to)));
                }
                break;
            case ParaFamily.Goal:
                // Every project is checked, because a project can name several goals; RenameIn
                // returns null when this goal is not among them, and the project is then left
                // unwritten.
                foreach (var project in board.Projects)
                {
                    var titles = Renames.RenameIn(project.Note.GoalTitles, from, to);
                    if (titles is null) { continue; }
                    await Write("project", notePath(project.Path), ("note.goalTitles", Writes.Json(titles)));
                }
                break;
            case ParaFamily.Project:
                // Only purchases carry a project title, so bills and recurring costs are left
                // alone when a project is renamed.
                purchases = await Stores.PurchasesAsync(db);
                foreach (var purchase in purchases.Where(p => id(p.Record.ProjectTitle)))
                {
                    await Write("purchase", purchase.Uid, ("projectTitle", Writes.Json(to)));
                }
                break;
        }
        // Links are rewritten whatever the family is, and this count is kept apart from the record
        // count.
        int texts = await LinkRenaming.RenameAsync(db, writer, path, from, to);
        int renamed = records, textCount = texts;
        FolderOutcome folder = await MoveFolderAsync(db, writer, family, uid, from, to, attachmentsRoot);
        return new RenameOutcome(renamed, textCount, folder);
    }

    /// <summary>Moves the record's attached-document folder to follow the
    /// rename — the record's uid never changes, so only the title part of
    /// <see cref="AttachedDocuments.ParaFolder"/> steps.</summary>
    /// <remarks>
    /// Keyed off the record's own attached documents. Nothing is moved when
    /// the attachments root does not resolve or the old folder is not on
    /// this disk.</remarks>
    private static async Task<FolderOutcome> MoveFolderAsync(
        TrailDb db, IRecordWriter writer, ParaFamily family, Guid uid, string from, string to, string? root)
    {
        string kind = family.ToString().ToLowerInvariant();
        string oldFolder = AttachedDocuments.ParaFolder(kind, from);
        string newFolder = AttachedDocuments.ParaFolder(kind, to);
        // When the two titles map to the same folder name, nothing on disk has to move.
        if (oldFolder == newFolder) { return FolderOutcome.None; }
        string? oldFull = Trail.Data.Attachments.Resolve(root, oldFolder);
        // A missing old folder is not an error: a record with no documents has no folder to move.
        if (oldFull is null || !Directory.Exists(oldFull)) { return FolderOutcome.None; }
        string about = AttachedDocuments.About(kind, uid);
        var own = await AttachedDocuments.OfAsync(db, about);
        // The trailing slash keeps a folder named "Home" from matching paths under "Home Office".
        string prefix = oldFolder + "/";
        // Another record's file inside this one's folder. Holding the move is
        // the only safe answer: moving this folder would carry that other
        // record's files with it.
        bool contested = (await Trail.Data.Attachments.ReferencedAsync(db))
            .Where(p => p.StartsWith(prefix, StringComparison.Ordinal))
            .Except(own, StringComparer.Ordinal).Any();
        string? newFull = contested ? null : Trail.Data.Attachments.Resolve(root, newFolder);
        // Kept, not None: the folder exists but was left in place, because it is contested or the
        // new path does not resolve.
        if (newFull is null) { return FolderOutcome.Kept; }
        // A case-only rename (e.g. "Visma Lön" → "Visma lön") targets the
        // same folder on a case-insensitive disk, so a plain Move refuses to
        // overwrite itself at all. Passes through a temporary name first.
        bool sameRecordCaseOnly = string.Equals(oldFull, newFull, StringComparison.OrdinalIgnoreCase);
        // Moving onto an existing folder would merge or fail, so a different target that already
        // exists holds the move.
        if (!sameRecordCaseOnly && Directory.Exists(newFull))
        {
            return FolderOutcome.Kept;
        }
        try
        {
            if (sameRecordCaseOnly)
            {
                // If the second move fails, the folder is left under the temporary name and Kept
                // is still returned.
                string temp = newFull + ".renaming";
                Directory.Move(oldFull, temp);
                Directory.Move(temp, newFull);
            }
            else
            {
                Directory.Move(oldFull, newFull);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Disk errors are logged and reported as Kept, not thrown; the title and link edits
            // made above stay in place.
            TrailApp.Services.Problems.Log(ex);
            return FolderOutcome.Kept;
        }
        // The record's own document paths under the old folder step along
        // with it.
        if (own.Any(p => p.StartsWith(prefix, StringComparison.Ordinal)))
        {
            // Only written when some path lay under the old prefix; paths elsewhere pass through
            // unchanged, e.g. "area/Old/a.pdf" becomes "area/New/a.pdf".
            await writer.EditAsync("documents", Trail.Data.Mapping.AttachedDocumentsUid(about),
                Fields(("about", Writes.Json(about)),
                    ("documentPaths", Writes.Json(own.Select(
                        p => p.StartsWith(prefix, StringComparison.Ordinal) ? newFolder + "/" + p[prefix.Length..] : p)))));
        }
        return FolderOutcome.Moved;
    }

    private static Dictionary<string, JsonElement> Fields(params (string Field, JsonElement Value)[] fields)
        => LinkRenaming.Fields(fields);
}
