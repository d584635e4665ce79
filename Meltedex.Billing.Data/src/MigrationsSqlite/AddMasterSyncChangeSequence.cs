/*
 * Adds an indexed SyncChangeSequence column to six master-data tables. Every existing row is
 * stamped with one shared value taken from the single CloudChangeSequences row. Up runs in passes:
 * it adds the columns, overwrites all rows with the current NextSequence, advances that counter
 * once, and builds the indexes last. It requires a CloudChangeSequences row with SingletonKey 1.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <inheritdoc />
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260905090000_AddMasterSyncChangeSequence")]
    public class AddMasterSyncChangeSequence : Migration
    {
        /// <summary>
        /// Every loop in Up and Down walks this list, so a table added here gains the column, the
        /// stamp, the index and the rollback together.
        /// </summary>
        private static readonly string[] Tables =
        [
            "Units", "Parties", "Ledgers", "Items", "ItemBatches", "FinancialYears"
        ];

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables)
            {
                // The default of 1 only lets NOT NULL be satisfied while the column is added; the
                // stamp pass below overwrites it on every row.
                migrationBuilder.AddColumn<long>(
                    name: "SyncChangeSequence",
                    table: table,
                    type: "INTEGER",
                    nullable: false,
                    defaultValue: 1L);
            }

            // Stamp every existing row with the current next change sequence,
            // then claim that value once below.
            foreach (var table in Tables)
            {
                // Each table gets the same subquery result. For example, if NextSequence is 42,
                // every existing unit, party, ledger, item, batch and financial-year row is
                // stamped 42, and the update below moves the counter to 43. If no row with
                // SingletonKey 1 exists, the subquery yields NULL, which the NOT NULL column
                // rejects on any non-empty table.
                migrationBuilder.Sql(
                    $$"""
                    UPDATE "{{table}}"
                    SET "SyncChangeSequence" =
                        (SELECT "NextSequence" FROM "CloudChangeSequences" WHERE "SingletonKey" = 1);
                    """);
            }

            // Must run after all six stamps so they read the value being claimed. If it ran
            // earlier, rows would carry a NextSequence the counter still offers for the next
            // change.
            migrationBuilder.Sql(
                """
                UPDATE "CloudChangeSequences"
                SET "NextSequence" = "NextSequence" + 1
                WHERE "SingletonKey" = 1;
                """);

            // Indexes are built after the stamp, over values that are already final.
            foreach (var table in Tables)
            {
                migrationBuilder.CreateIndex(
                    name: $"IX_{table}_SyncChangeSequence",
                    table: table,
                    column: "SyncChangeSequence");
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // For each table, the index is dropped before its column; the counter advance made in
            // Up is not undone.
            foreach (var table in Tables)
            {
                migrationBuilder.DropIndex(name: $"IX_{table}_SyncChangeSequence", table: table);
                migrationBuilder.DropColumn(name: "SyncChangeSequence", table: table);
            }
        }
    }
}
