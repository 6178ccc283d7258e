using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Trail.Data;

#nullable disable

namespace Trail.Data.Migrations
{
    public partial class Baseline : Migration
    {
        /// <summary>
        /// Undoes Baseline by dropping every table it creates. Nothing is kept, so rolling back
        /// past this step loses all stored data.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("Accounts");
            migrationBuilder.DropTable("Conflicts");
            migrationBuilder.DropTable("Contacts");
            migrationBuilder.DropTable("FieldClocks");
            migrationBuilder.DropTable("Imports");
            migrationBuilder.DropTable("Lines");
            migrationBuilder.DropTable("Notes");
            migrationBuilder.DropTable("PeriodEntries");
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
