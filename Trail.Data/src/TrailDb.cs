namespace Trail.Data;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The local database's tables (declared, made and opened in TrailDb.Model.cs).
/// </summary>
public partial class TrailDb : DbContext {
  /// <summary>Brings the schema up to date and makes sure its indexes exist.</summary>
  public async Task InitializeAsync() {
    // Migrations run first so the tables exist before the indexes below are created on them.
    await Database.MigrateAsync();
    // Idempotent, so it runs after every migration.
    await Database.ExecuteSqlRawAsync("""
      CREATE UNIQUE INDEX IF NOT EXISTS ix_notes_path ON Notes (Path);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_records_family_path_key ON Records (Family, Path, Json ->> '$.key');
      CREATE UNIQUE INDEX IF NOT EXISTS ix_accounts_number ON Accounts (Number);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_journals_path ON Journals (Path COLLATE NOCASE);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_postings_journalpath_line ON Postings (JournalPath COLLATE NOCASE, Line);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_postings_uid ON Postings (Uid);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_clock_unique ON FieldClock (Entity, Key, Field);
      CREATE INDEX IF NOT EXISTS ix_refused_uid ON Refused (ChangeId);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_lines_family_path_line ON Lines (Family, Path COLLATE NOCASE, Line);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_periods_path ON Periods (Path COLLATE NOCASE);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_perioditems_periodpath_uid ON PeriodEntries (PeriodPath COLLATE NOCASE, Uid);
      CREATE UNIQUE INDEX IF NOT EXISTS ix_tasks_uid ON Tasks (Uid);
      CREATE INDEX IF NOT EXISTS ix_taskline_notepath ON Tasks (NotePath COLLATE NOCASE, Line);
      -- Scoped to identified rows: unidentified contacts all share the empty UID.
      CREATE UNIQUE INDEX IF NOT EXISTS ix_contacts_uid ON Contacts (Uid) WHERE Uid NOT LIKE '00000000-%';
      CREATE UNIQUE INDEX IF NOT EXISTS ix_settings_uid ON Settings (Uid);
      """);
  }

  /// <summary>How much of this device's data can be copied: all records.</summary>
  public async Task<FoodSpaceCopy> LocalDeviceCopyableFoodSpaceAsync(CancellationToken cancel = default) => new(
    await Records.CountAsync(cancel), 0);
}

public sealed record FoodSpaceCopy(int Records, int Companies);
