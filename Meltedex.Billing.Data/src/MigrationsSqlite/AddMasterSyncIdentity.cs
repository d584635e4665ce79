/*
 * Adds a SyncId Guid column to four master tables, fills each existing row with its own random
 * UUID text, and makes the column unique with one index per table; Up and Down loop over the same
 * Tables list.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260827200000_AddMasterSyncIdentity")]
    public class AddMasterSyncIdentity : Migration
    {
        private static readonly string[] Tables =
        [
            "Parties",
            "Items",
            "ItemBatches",
            "FinancialYears",
        ];

        // SQLite has no native GUID type or gen_random_uuid(): build a version-4
        // UUID from randomblob. Guid values are TEXT-encoded, so upper-case
        // text matches what the provider binds and reads back.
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
            // Add a Guid sync identity to each master table; Id stays the local
            // rowid.
            foreach (var table in Tables)
            {
                // The NOT NULL column needs a value for existing rows, so every row starts at
                // Guid.Empty until the UPDATE below replaces it.
                migrationBuilder.AddColumn<System.Guid>(
                    name: "SyncId",
                    table: table,
                    type: "TEXT",
                    nullable: false,
                    defaultValue: System.Guid.Empty);

                // The random functions are evaluated per row, so each row gets a distinct
                // 8-4-4-4-12 hex value.
                migrationBuilder.Sql($"UPDATE \"{table}\" SET \"SyncId\" = {NewGuid};");

                // Created only after the UPDATE: while every row still held Guid.Empty, a unique
                // index would fail on any table with two or more rows.
                migrationBuilder.CreateIndex(
                    name: "IX_" + table + "_SyncId",
                    table: table,
                    column: "SyncId",
                    unique: true);
            }
        }

        /// <summary>
        /// Reversal discards the identifiers, and applying Up again assigns new random values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
            {
                // Dropped before the column it references.
                migrationBuilder.DropIndex(
                    name: "IX_" + table + "_SyncId",
                    table: table);

                migrationBuilder.DropColumn(
                    name: "SyncId",
                    table: table);
            }
        }
    }
}
