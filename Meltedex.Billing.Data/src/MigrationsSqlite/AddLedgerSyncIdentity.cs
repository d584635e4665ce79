/*
 * The steps run in an order the unique index depends on. The column is added with one shared
 * default, every row is overwritten with its own random UUID, and only then is IX_Ledgers_SyncId
 * built. On a table with two or more ledgers, building the index first would fail, because every
 * row would still hold the shared default. The UUID expression joins groups of 8, 4, 4, 4 and 12
 * hex characters. The fixed '4' plus three hex digits make the third group, and one of 8, 9, a or
 * b plus three hex digits make the fourth. SyncRevision needs no backfill because its default
 * already stamps every row.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <summary>
    /// Gives every ledger a cloud sync identity: a unique random <c>SyncId</c>
    /// (backfilled for existing rows) and a <c>SyncRevision</c> counter.
    /// </summary>
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260830090000_AddLedgerSyncIdentity")]
    public class AddLedgerSyncIdentity : Migration
    {
        /// <summary>SQLite recipe for a random v4 UUID in upper-case canonical form, as the provider
        /// binds Guid values. SQLite has no <c>NEWID()</c> / <c>gen_random_uuid()</c>; this
        /// expression builds a v4 UUID from the engine's own <c>randomblob</c> and <c>random</c>
        /// functions.</summary>
        private const string NewGuid =
            """
            upper(
                hex(randomblob(4)) || '-' ||
                hex(randomblob(2)) || '-4' ||
                substr(hex(randomblob(2)), 2) || '-' ||
                substr('89ab', abs(random()) % 4 + 1, 1) ||
                substr(hex(randomblob(2)), 2) || '-' ||
                hex(randomblob(6))
            )
            """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Add the column with an empty default so the existing rows
            //    don't violate NOT NULL before we backfill them.
            migrationBuilder.AddColumn<Guid>(
                name: "SyncId",
                table: "Ledgers",
                type: "TEXT",
                nullable: false,
                defaultValue: Guid.Empty);

            // 2. Backfill every existing row with its own random UUID; the
            //    expression is evaluated per row.
            migrationBuilder.Sql($"""UPDATE "Ledgers" SET "SyncId" = {NewGuid};""");

            // 3. Now that every row has a value, enforce uniqueness.
            migrationBuilder.CreateIndex(
                name: "IX_Ledgers_SyncId",
                table: "Ledgers",
                column: "SyncId",
                unique: true);

            // Existing rows start at revision 1.
            migrationBuilder.AddColumn<long>(
                name: "SyncRevision",
                table: "Ledgers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the unique index before the SyncId column it covers, which is the reverse of
            // the order in Up.
            migrationBuilder.DropIndex(
                name: "IX_Ledgers_SyncId",
                table: "Ledgers");

            // SyncId and every backfilled value are discarded; applying Up again generates new
            // random ids for the same ledgers.
            migrationBuilder.DropColumn(name: "SyncId", table: "Ledgers");
            migrationBuilder.DropColumn(name: "SyncRevision", table: "Ledgers");
        }
    }
}
