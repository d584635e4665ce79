/*
 * Gives the Units table the same sync identity as the master tables: a TEXT Guid column, a random
 * UUID for each existing row, and a unique index.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260827210000_AddUnitSyncIdentity")]
    public class AddUnitSyncIdentity : Migration
    {
        // SQLite has no native GUID type or newid(): build a version-4 UUID from
        // randomblob, same approach as AddMasterSyncIdentity. Guid columns are
        // TEXT-encoded, so canonical upper text, matching how the provider binds Guid values.
        private const string NewGuid =
            "upper(\r\n" +
            "    hex(randomblob(4)) || '-' ||\r\n" +
            "    hex(randomblob(2)) || '-4' ||\r\n" +
            "    substr(hex(randomblob(2)), 2) || '-' ||\r\n" +
            "    substr('89ab', abs(random()) % 4 + 1, 1) ||\r\n" +
            "    substr(hex(randomblob(2)), 2) || '-' ||\r\n" +
            "    hex(randomblob(6))\r\n" +
            ")";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Give Units a Guid sync identity; Id stays the local rowid.
            migrationBuilder.AddColumn<System.Guid>(
                name: "SyncId",
                table: "Units",
                type: "TEXT",
                nullable: false,
                defaultValue: System.Guid.Empty);

            // randomblob(2) gives four hex digits and substr from position 2 keeps three, so '-4'
            // plus those three forms the version group; abs(random()) % 4 + 1 lies in 1..4 and
            // picks one of 8, 9, a or b.
            migrationBuilder.Sql($"UPDATE \"Units\" SET \"SyncId\" = {NewGuid};");

            // A second row inserted without its own SyncId would repeat the Guid.Empty default and
            // be rejected by this index.
            migrationBuilder.CreateIndex(
                name: "IX_Units_SyncId",
                table: "Units",
                column: "SyncId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_Units_SyncId",
                table: "Units");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Units");
        }
    }
}
