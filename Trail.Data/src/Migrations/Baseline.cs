/*
 * Creates the whole SQLite schema the TrailDb context starts from: seventeen tables, their primary
 * keys, two cascading foreign keys and the indexes. Down removes all of it again. Up creates the
 * tables that refer to nothing first. It creates Postings and PeriodEntries only after Journals
 * and Periods, which they point at, and it adds every index once all tables exist. Down works the
 * other way round and drops the referring tables before the tables they refer to. Decimals, Guids
 * and date-named columns such as Date, Day and Due are held as TEXT, and booleans as INTEGER, so
 * raw SQL against these tables must read and compare them in those forms.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Trail.Data;

#nullable disable

namespace Trail.Data.Migrations
{
    [DbContext(typeof(TrailDb))]
    [Migration(LegacyMigrations.Baseline)]
    public partial class Baseline : Migration
    {
        /// <summary>
        /// Makes every table of <see cref="TrailDb"/>, with the keys and indexes its model declares.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Accounts is keyed by its own Number. Unlike the Id columns of other tables, Number
            // has no Sqlite:Autoincrement annotation, so it is not declared as an AUTOINCREMENT
            // counter. Opening is a decimal stored as TEXT, and OpeningDate and Closed are plain
            // text. Title, Kind and Group must be present; every other column may be null.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: true),
                    Opening = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpeningDate = table.Column<string>(type: "TEXT", nullable: true),
                    Closed = table.Column<string>(type: "TEXT", nullable: true),
                    Iban = table.Column<string>(type: "TEXT", nullable: true),
                    BankAccount = table.Column<string>(type: "TEXT", nullable: true),
                    PersonTitle = table.Column<string>(type: "TEXT", nullable: true),
                    NotePath = table.Column<string>(type: "TEXT", nullable: true),
                    Group = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // One row per account number; inserting a second row with a Number already
                    // present fails on this key.
                    table.PrimaryKey("PK_Accounts", x => x.Number);
                });

            // Conflicts stores, per entity, key and field, a lost value as JSON together with its
            // LostHlc and LostAuthor, and all of these are required. Id is declared AUTOINCREMENT,
            // so SQLite never hands out an Id again after its row has been deleted.
            migrationBuilder.CreateTable(
                name: "Conflicts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Entity = table.Column<string>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Field = table.Column<string>(type: "TEXT", nullable: false),
                    LostJson = table.Column<string>(type: "TEXT", nullable: false),
                    LostHlc = table.Column<string>(type: "TEXT", nullable: false),
                    LostAuthor = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key here; the unique index over Entity, Key, Field and
                    // LostHlc, created after all tables, is what stops one lost value being stored
                    // twice.
                    table.PrimaryKey("PK_Conflicts", x => x.Id);
                });

            // Contacts is keyed by Path, and Uid is a separate required Guid stored as TEXT.
            // Account and Company are nullable plain values with no foreign key, so the database
            // does not check that the account number or the company Guid exists. TagsJson,
            // RolesJson, SpheresJson, DetailsJson and ListsJson are all required, so a contact
            // with nothing in them still needs a non-null string in each.
            migrationBuilder.CreateTable(
                name: "Contacts",
                columns: table => new
                {
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Uid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Website = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Mobile = table.Column<string>(type: "TEXT", nullable: true),
                    Account = table.Column<int>(type: "INTEGER", nullable: true),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    GivenName = table.Column<string>(type: "TEXT", nullable: true),
                    FamilyName = table.Column<string>(type: "TEXT", nullable: true),
                    JobTitle = table.Column<string>(type: "TEXT", nullable: true),
                    Company = table.Column<Guid>(type: "TEXT", nullable: true),
                    Birthday = table.Column<string>(type: "TEXT", nullable: true),
                    Photo = table.Column<string>(type: "TEXT", nullable: true),
                    OrderDiscount = table.Column<decimal>(type: "TEXT", nullable: true),
                    TagsJson = table.Column<string>(type: "TEXT", nullable: false),
                    RolesJson = table.Column<string>(type: "TEXT", nullable: false),
                    SpheresJson = table.Column<string>(type: "TEXT", nullable: false),
                    DetailsJson = table.Column<string>(type: "TEXT", nullable: false),
                    ListsJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Path alone identifies a contact, so two contacts cannot share one path.
                    table.PrimaryKey("PK_Contacts", x => x.Path);
                });

            // FieldClocks holds one Hlc and one Author per field of an entity row; every column is
            // required text.
            migrationBuilder.CreateTable(
                name: "FieldClocks",
                columns: table => new
                {
                    Entity = table.Column<string>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Field = table.Column<string>(type: "TEXT", nullable: false),
                    Hlc = table.Column<string>(type: "TEXT", nullable: false),
                    Author = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key spans Entity, Key and Field, so each field of each entity row has
                    // exactly one clock row, and a new clock for that field must replace the
                    // stored row rather than add another.
                    table.PrimaryKey("PK_FieldClocks", x => new { x.Entity, x.Key, x.Field });
                });

            // Imports logs each import with ImportedAt as text, its Sources, and two integer
            // counts, Notes and Records; Id is AUTOINCREMENT, as in Conflicts.
            migrationBuilder.CreateTable(
                name: "Imports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImportedAt = table.Column<string>(type: "TEXT", nullable: false),
                    Sources = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<int>(type: "INTEGER", nullable: false),
                    Records = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Imports", x => x.Id);
                });

            // Journals has only Path and Title. It is created before Postings, whose JournalPath
            // column refers to Path.
            migrationBuilder.CreateTable(
                name: "Journals",
                columns: table => new
                {
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Postings point at this Path, so removing a journal row reaches its postings
                    // through the cascade declared on Postings.
                    table.PrimaryKey("PK_Journals", x => x.Path);
                });

            // Lines stores one required JSON payload per numbered line of the file at Path, tagged
            // by Source and Family. No key or unique index covers Path and Line together, so the
            // schema accepts the same line more than once.
            migrationBuilder.CreateTable(
                name: "Lines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    Family = table.Column<string>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Line = table.Column<int>(type: "INTEGER", nullable: false),
                    Json = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Lines", x => x.Id);
                });

            // Notes is keyed by Path; Title and Body are required, while FrontmatterJson may be
            // null.
            migrationBuilder.CreateTable(
                name: "Notes",
                columns: table => new
                {
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    FrontmatterJson = table.Column<string>(type: "TEXT", nullable: true),
                    Body = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notes", x => x.Path);
                });

            // Periods is keyed by Path and describes a span by its Level, with FirstDay and
            // LastDay held as required text; PeriodEntries refer to it through PeriodPath.
            migrationBuilder.CreateTable(
                name: "Periods",
                columns: table => new
                {
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Level = table.Column<string>(type: "TEXT", nullable: false),
                    FirstDay = table.Column<string>(type: "TEXT", nullable: false),
                    LastDay = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Periods", x => x.Path);
                });

            // Records has the same Source, Family and Path layout as Lines, but it carries a Uid
            // instead of a line number. Its Uid gets only a non-unique index further down, so
            // several rows may share one Uid.
            migrationBuilder.CreateTable(
                name: "Records",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Uid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    Family = table.Column<string>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Json = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Records", x => x.Id);
                });

            // Refused logs a ChangeId with its Device, Author and Reason, all required. Nothing
            // makes ChangeId unique, so the same change can be logged more than once, each time
            // under a new Id.
            migrationBuilder.CreateTable(
                name: "Refused",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ChangeId = table.Column<string>(type: "TEXT", nullable: false),
                    Device = table.Column<string>(type: "TEXT", nullable: false),
                    Author = table.Column<string>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Refused", x => x.Id);
                });

            // Seen keeps one Seq per Device; Seq is a long stored as INTEGER, which SQLite holds
            // as a signed 64-bit value.
            migrationBuilder.CreateTable(
                name: "Seen",
                columns: table => new
                {
                    Device = table.Column<string>(type: "TEXT", nullable: false),
                    Seq = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Device is the key, so recording a newer Seq for a device already present
                    // must update its row rather than insert another.
                    table.PrimaryKey("PK_Seen", x => x.Device);
                });

            // Settings is keyed by Uid, not by Name; Name gets only a non-unique index, so the
            // schema lets two settings rows carry the same name. ValueJson is required.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Uid = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ValueJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Uid);
                });

            // Tasks is keyed by Uid and points back to a note through NotePath and Line. Because
            // there is no foreign key to Notes, removing a note leaves its task rows in place.
            // Date-like columns such as Day, Due, Scheduled and Done are nullable text, and Alert
            // is a nullable integer.
            migrationBuilder.CreateTable(
                name: "Tasks",
                columns: table => new
                {
                    Uid = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotePath = table.Column<string>(type: "TEXT", nullable: false),
                    Line = table.Column<int>(type: "INTEGER", nullable: false),
                    Day = table.Column<string>(type: "TEXT", nullable: true),
                    Raw = table.Column<string>(type: "TEXT", nullable: false),
                    StatusChar = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Priority = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<string>(type: "TEXT", nullable: true),
                    Start = table.Column<string>(type: "TEXT", nullable: true),
                    Scheduled = table.Column<string>(type: "TEXT", nullable: true),
                    Due = table.Column<string>(type: "TEXT", nullable: true),
                    Done = table.Column<string>(type: "TEXT", nullable: true),
                    Cancelled = table.Column<string>(type: "TEXT", nullable: true),
                    Recurrence = table.Column<string>(type: "TEXT", nullable: true),
                    Time = table.Column<string>(type: "TEXT", nullable: true),
                    Alert = table.Column<int>(type: "INTEGER", nullable: true),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    TagsJson = table.Column<string>(type: "TEXT", nullable: false),
                    LinksJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tasks", x => x.Uid);
                });

            // Tombstones marks a removed entity key together with the Hlc it was removed at.
            migrationBuilder.CreateTable(
                name: "Tombstones",
                columns: table => new
                {
                    Entity = table.Column<string>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Hlc = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // One tombstone per Entity and Key; marking the same key again must overwrite
                    // its Hlc instead of adding a row.
                    table.PrimaryKey("PK_Tombstones", x => new { x.Entity, x.Key });
                });

            // Postings is created after Journals because of its foreign key on JournalPath. Debit
            // and Credit are nullable account numbers with no foreign key to Accounts, so either
            // side may be empty and the database does not check that the number exists. Amount and
            // CounterAmount are decimals held as TEXT, and Entry is a nullable Guid.
            migrationBuilder.CreateTable(
                name: "Postings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Uid = table.Column<Guid>(type: "TEXT", nullable: false),
                    JournalPath = table.Column<string>(type: "TEXT", nullable: false),
                    Date = table.Column<string>(type: "TEXT", nullable: false),
                    Debit = table.Column<int>(type: "INTEGER", nullable: true),
                    Credit = table.Column<int>(type: "INTEGER", nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    CounterAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    CounterCurrency = table.Column<string>(type: "TEXT", nullable: true),
                    Line = table.Column<int>(type: "INTEGER", nullable: false),
                    EntryLine = table.Column<int>(type: "INTEGER", nullable: false),
                    Entry = table.Column<Guid>(type: "TEXT", nullable: true),
                    SplitOf = table.Column<string>(type: "TEXT", nullable: true),
                    ImportKey = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the row key; Uid is made unique separately, by the IX_Postings_Uid
                    // index.
                    table.PrimaryKey("PK_Postings", x => x.Id);
                    // Deleting a Journals row also deletes every posting whose JournalPath matches
                    // its Path, through ON DELETE CASCADE. SQLite applies this only while foreign
                    // key enforcement is switched on for the connection.
                    table.ForeignKey(
                        name: "FK_Postings_Journals_JournalPath",
                        column: x => x.JournalPath,
                        principalTable: "Journals",
                        principalColumn: "Path",
                        onDelete: ReferentialAction.Cascade);
                });

            // PeriodEntries belongs to a period through PeriodPath and is created after Periods
            // for that reason. LineFrom and LineTo give a line range, Start, End, Section and Kind
            // are required text, and Complete is a bool stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "PeriodEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Uid = table.Column<Guid>(type: "TEXT", nullable: false),
                    PeriodPath = table.Column<string>(type: "TEXT", nullable: false),
                    Day = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    Calendar = table.Column<Guid>(type: "TEXT", nullable: true),
                    Alert = table.Column<int>(type: "INTEGER", nullable: true),
                    Section = table.Column<string>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    ContextTitle = table.Column<string>(type: "TEXT", nullable: true),
                    ContextPath = table.Column<string>(type: "TEXT", nullable: true),
                    PlaceTitle = table.Column<string>(type: "TEXT", nullable: true),
                    PlacePath = table.Column<string>(type: "TEXT", nullable: true),
                    LineFrom = table.Column<int>(type: "INTEGER", nullable: false),
                    LineTo = table.Column<int>(type: "INTEGER", nullable: false),
                    Start = table.Column<string>(type: "TEXT", nullable: false),
                    End = table.Column<string>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    PersonsJson = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    LinksJson = table.Column<string>(type: "TEXT", nullable: false),
                    Attendance = table.Column<string>(type: "TEXT", nullable: false),
                    Complete = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PeriodEntries", x => x.Id);
                    // Removing a period removes its entries in the same way that removing a
                    // journal removes its postings.
                    table.ForeignKey(
                        name: "FK_PeriodEntries_Periods_PeriodPath",
                        column: x => x.PeriodPath,
                        principalTable: "Periods",
                        principalColumn: "Path",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique over Entity, Key, Field and LostHlc. A second conflict row for the same field
            // with the same LostHlc is rejected, while a different LostHlc for that field is
            // accepted.
            migrationBuilder.CreateIndex(
                name: "IX_Conflicts_Entity_Key_Field_LostHlc",
                table: "Conflicts",
                columns: new[] { "Entity", "Key", "Field", "LostHlc" },
                unique: true);

            // Serves lookups by Kind alone, or by Kind and Title together; a lookup by Title alone
            // can't use it, because Title is the second column.
            migrationBuilder.CreateIndex(
                name: "IX_Contacts_Kind_Title",
                table: "Contacts",
                columns: new[] { "Kind", "Title" });

            // Non-unique, so Uid does not identify a contact on its own at the database level;
            // Path is the key.
            migrationBuilder.CreateIndex(
                name: "IX_Contacts_Uid",
                table: "Contacts",
                column: "Uid");

            // Lets all rows of one file be found by Path without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_Lines_Path",
                table: "Lines",
                column: "Path");

            // Serves filters on Source, or on Source and Family; Family alone can't use it.
            migrationBuilder.CreateIndex(
                name: "IX_Lines_Source_Family",
                table: "Lines",
                columns: new[] { "Source", "Family" });

            // Day may be null. Ordering and range scans through this index compare the text as
            // stored.
            migrationBuilder.CreateIndex(
                name: "IX_PeriodEntries_Day",
                table: "PeriodEntries",
                column: "Day");

            // Indexes the foreign key column, so finding a period's entries, and the cascade
            // delete from Periods, need not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PeriodEntries_PeriodPath",
                table: "PeriodEntries",
                column: "PeriodPath");

            // Unique: no two entries may share a Uid at the same time, even when they belong to
            // different periods.
            migrationBuilder.CreateIndex(
                name: "IX_PeriodEntries_Uid",
                table: "PeriodEntries",
                column: "Uid",
                unique: true);

            // Level comes first, so the periods of one level can be read in FirstDay order,
            // compared as text.
            migrationBuilder.CreateIndex(
                name: "IX_Periods_Level_FirstDay",
                table: "Periods",
                columns: new[] { "Level", "FirstDay" });

            // Date is text, so this index orders postings by that text.
            migrationBuilder.CreateIndex(
                name: "IX_Postings_Date",
                table: "Postings",
                column: "Date");

            // As with PeriodPath, this keeps the lookup of a journal's postings and the cascade
            // from Journals off a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Postings_JournalPath",
                table: "Postings",
                column: "JournalPath");

            // Unique, unlike the Uid index on Records: inserting a posting with a Uid already
            // present fails.
            migrationBuilder.CreateIndex(
                name: "IX_Postings_Uid",
                table: "Postings",
                column: "Uid",
                unique: true);

            // Finds all records of one Path.
            migrationBuilder.CreateIndex(
                name: "IX_Records_Path",
                table: "Records",
                column: "Path");

            // Same leftmost-column rule as on Lines: Source, or Source and Family.
            migrationBuilder.CreateIndex(
                name: "IX_Records_Source_Family",
                table: "Records",
                columns: new[] { "Source", "Family" });

            // Speeds lookup by Uid without requiring it to be unique.
            migrationBuilder.CreateIndex(
                name: "IX_Records_Uid",
                table: "Records",
                column: "Uid");

            // Speeds lookup of a setting by Name.
            migrationBuilder.CreateIndex(
                name: "IX_Settings_Name",
                table: "Settings",
                column: "Name");

            // Day may be null, and the index orders by its text.
            migrationBuilder.CreateIndex(
                name: "IX_Tasks_Day",
                table: "Tasks",
                column: "Day");

            // Due is nullable text and is indexed by that text.
            migrationBuilder.CreateIndex(
                name: "IX_Tasks_Due",
                table: "Tasks",
                column: "Due");

            // Lets the tasks of one note be found, and read in Line order.
            migrationBuilder.CreateIndex(
                name: "IX_Tasks_NotePath_Line",
                table: "Tasks",
                columns: new[] { "NotePath", "Line" });

            // Scheduled is nullable text, indexed the same way as Day and Due.
            migrationBuilder.CreateIndex(
                name: "IX_Tasks_Scheduled",
                table: "Tasks",
                column: "Scheduled");
        }

        /// <summary>
        /// Undoes Baseline by dropping every table it creates. Nothing is kept, so rolling back
        /// past this step loses all stored data.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables with no foreign keys can be dropped in any order; SQLite removes a table's
            // indexes together with the table.
            migrationBuilder.DropTable("Accounts");
            migrationBuilder.DropTable("Conflicts");
            migrationBuilder.DropTable("Contacts");
            migrationBuilder.DropTable("FieldClocks");
            migrationBuilder.DropTable("Imports");
            migrationBuilder.DropTable("Lines");
            migrationBuilder.DropTable("Notes");
            // PeriodEntries goes before Periods, which it references.
            migrationBuilder.DropTable("PeriodEntries");
            // Postings goes before Journals, which it references.
            migrationBuilder.DropTable("Postings");
            migrationBuilder.DropTable("Records");
            migrationBuilder.DropTable("Refused");
            migrationBuilder.DropTable("Seen");
            migrationBuilder.DropTable("Settings");
            migrationBuilder.DropTable("Tasks");
            migrationBuilder.DropTable("Tombstones");
            // Periods and Journals are dropped last, so any table that references them by foreign
            // key is already gone when they are removed.
            migrationBuilder.DropTable("Periods");
            migrationBuilder.DropTable("Journals");
        }
    }
}
