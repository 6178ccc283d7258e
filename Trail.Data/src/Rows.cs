/*
 * Plain row classes that the TrailDb context maps to its tables. They hold data only: which rows
 * may exist side by side is decided by the indexes InitializeAsync creates after each migration,
 * not by these types. Several columns keep JSON as text and default to a literal that parses, so a
 * freshly built row reads back as an empty list or as null. Members marked required must be set
 * whenever an instance is created.
 */
namespace Trail.Data;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// Path is unique across notes, compared exactly, unlike the case-insensitive paths of journals,
/// periods and lines.
/// </summary>
public class NoteRow {
  public required string Path { get; set; }
  public required string Title { get; set; }
  public string? FrontmatterJson { get; set; }
  public required string Body { get; set; }
}

/// <summary>
/// Generic record row: DefectStore filters on Family ("defect" or "defectComment") and parses Json.
/// The index ix_records_family_path_key makes Family and Path unique per value of the Json's
/// top-level key property. A record whose Json lacks key yields NULL there, and SQLite never counts
/// NULLs as duplicates, so such records never collide.
/// </summary>
public class RecordRow {
  public int Id { get; set; }
  /// <summary>
  /// Kept apart from Id: DefectBoardAsync finds a record by Uid together with Family, and comment
  /// records name their defect by this value.
  /// </summary>
  public Guid Uid { get; set; }
  public required string Source { get; set; }
  public required string Family { get; set; }
  public required string Path { get; set; }
  public required string Json { get; set; }
}

public class ImportRow {
  public int Id { get; set; }
  public required string ImportedAt { get; set; }
  public required string Sources { get; set; }
  public int Notes { get; set; }
  public int Records { get; set; }
}

/// <summary>
/// Number is unique through ix_accounts_number.
/// </summary>
public class AccountRow {
  public int Number { get; set; }
  public required string Title { get; set; }
  public required string Kind { get; set; }
  public string? Currency { get; set; }
  public decimal Opening { get; set; }
  public string? OpeningDate { get; set; }
  public string? Closed { get; set; }
  public string? Iban { get; set; }
  public string? BankAccount { get; set; }
  public string? PersonTitle { get; set; }
  public string? NotePath { get; set; }
  public string Group { get; set; } = "";
}

/// <summary>
/// Path is unique among journals, compared case-insensitively.
/// </summary>
public class JournalRow {
  public required string Path { get; set; }
  public required string Title { get; set; }
  public List<PostingRow> Postings { get; set; } = [];
}

/// <summary>
/// Line is unique within one JournalPath, with the path compared case-insensitively, while Uid is
/// unique across all postings.
/// </summary>
public class PostingRow {
  public int Id { get; set; }
  public Guid Uid { get; set; }
  public required string JournalPath { get; set; }
  public required string Date { get; set; }
  public int? Debit { get; set; }
  public int? Credit { get; set; }
  public decimal Amount { get; set; }
  public string? Currency { get; set; }
  public string? Reference { get; set; }
  public string Text { get; set; } = "";
  public decimal? CounterAmount { get; set; }
  public string? CounterCurrency { get; set; }
  public int Line { get; set; }
  public int EntryLine { get; set; }
  public Guid? Entry { get; set; }
  public string? SplitOf { get; set; }
  public string? ImportKey { get; set; }
}

/// <summary>
/// At most one row for each combination of Entity, Key and Field, enforced by ix_clock_unique.
/// </summary>
public class FieldClockRow {
  public required string Entity { get; set; }
  public required string Key { get; set; }
  public required string Field { get; set; }
  public required string Hlc { get; set; }
  public required string Author { get; set; }
}

public class SeenRow {
  public required string Device { get; set; }
  public long Seq { get; set; }
}

public class ConflictRow {
  public int Id { get; set; }
  public required string Entity { get; set; }
  public required string Key { get; set; }
  public required string Field { get; set; }
  public required string LostJson { get; set; }
  public required string LostHlc { get; set; }
  public required string LostAuthor { get; set; }
}

/// <summary>
/// The index on ChangeId is not unique, so the same change id may be refused more than once.
/// </summary>
public class RefusedRow {
  public int Id { get; set; }
  public required string ChangeId { get; set; }
  public required string Device { get; set; }
  public required string Author { get; set; }
  public required string Reason { get; set; }
}

public class TombstoneRow {
  public required string Entity { get; set; }
  public required string Key { get; set; }
  public required string Hlc { get; set; }
}

/// <summary>
/// Line is unique within one Family and Path, with the path compared case-insensitively.
/// </summary>
public class LineRow {
  public int Id { get; set; }
  public required string Source { get; set; }
  public required string Family { get; set; }
  public required string Path { get; set; }
  public int Line { get; set; }
  public required string Json { get; set; }
}

/// <summary>
/// Path is unique among periods, compared case-insensitively.
/// </summary>
public class PeriodRow {
  public required string Path { get; set; }
  public required string Title { get; set; }
  public required string Level { get; set; }
  public required string FirstDay { get; set; }
  public required string LastDay { get; set; }
  public List<PeriodEntryRow> Entries { get; set; } = [];
}

/// <summary>
/// Uid is unique only within one PeriodPath, so the same Uid may recur under a different period.
/// </summary>
public class PeriodEntryRow {
  public int Id { get; set; }
  public Guid Uid { get; set; }
  public required string PeriodPath { get; set; }
  public string? Day { get; set; }
  public string? Source { get; set; }
  public Guid? Calendar { get; set; }
  public int? Alert { get; set; }
  public required string Section { get; set; }
  public int Position { get; set; }
  public required string Kind { get; set; }
  public string? ContextTitle { get; set; }
  public string? ContextPath { get; set; }
  public string? PlaceTitle { get; set; }
  public string? PlacePath { get; set; }
  public int LineFrom { get; set; }
  public int LineTo { get; set; }
  public string Start { get; set; } = "";
  public string End { get; set; } = "";
  public string Text { get; set; } = "";
  /// <summary>
  /// PersonsJson and LinksJson default to "[]", an empty JSON array, so a new entry parses as
  /// having no persons or links.
  /// </summary>
  public string PersonsJson { get; set; } = "[]";
  public string Notes { get; set; } = "";
  public string LinksJson { get; set; } = "[]";
  public string Attendance { get; set; } = "";
  public bool Complete { get; set; } = true;
}

/// <summary>
/// Uid is unique across tasks, while the index on NotePath and Line is not unique.
/// </summary>
public class TaskRow {
  public Guid Uid { get; set; }
  public required string NotePath { get; set; }
  public int Line { get; set; }
  public string? Day { get; set; }
  public required string Raw { get; set; }
  public string StatusChar { get; set; } = " ";
  public required string Status { get; set; }
  public string? Priority { get; set; }
  public string? Created { get; set; }
  public string? Start { get; set; }
  public string? Scheduled { get; set; }
  public string? Due { get; set; }
  public string? Done { get; set; }
  public string? Cancelled { get; set; }
  public string? Recurrence { get; set; }
  public string? Time { get; set; }
  public int? Alert { get; set; }
  public string Text { get; set; } = "";
  public string TagsJson { get; set; } = "[]";
  public string LinksJson { get; set; } = "[]";
}

/// <summary>
/// Uid uniqueness comes from a partial index that leaves out unidentified contacts, so several of
/// those may exist together.
/// </summary>
public class ContactRow {
  public required string Path { get; set; }
  public Guid Uid { get; set; }
  public required string Kind { get; set; }
  public required string Title { get; set; }
  public string? Description { get; set; }
  public string? Address { get; set; }
  public string? Website { get; set; }
  public string? Email { get; set; }
  public string? Phone { get; set; }
  public string? Mobile { get; set; }
  public int? Account { get; set; }
public string? Category { get; set; }
  public string? GivenName { get; set; }
  public string? FamilyName { get; set; }
  public string? JobTitle { get; set; }
  public Guid? Company { get; set; }
  public string? Birthday { get; set; }
  public string? Photo { get; set; }
  public decimal? OrderDiscount { get; set; }
  /// <summary>
  /// Each of these JSON columns defaults to an empty array.
  /// </summary>
  public string TagsJson { get; set; } = "[]";
  public string RolesJson { get; set; } = "[]";
  public string SpheresJson { get; set; } = "[]";
  public string DetailsJson { get; set; } = "[]";
  public string ListsJson { get; set; } = "[]";
}

/// <summary>
/// Uid is unique through ix_settings_uid. ValueJson defaults to the JSON literal null, so an unset
/// value parses as JSON null instead of failing.
/// </summary>
public class SettingRow {
  public Guid Uid { get; set; }
  public required string Name { get; set; }
  public string ValueJson { get; set; } = "null";
}
