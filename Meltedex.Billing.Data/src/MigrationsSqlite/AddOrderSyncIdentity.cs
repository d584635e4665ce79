/*
 * Runs one helper on SalesOrders and PurchaseOrders, so both tables gain the same pieces: a
 * nullable CloudDocumentSyncId, a SyncRevision counter and a filtered unique index. Down calls the
 * matching helper, which takes those pieces away, index first.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <inheritdoc />
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260903090000_AddOrderSyncIdentity")]
    public class AddOrderSyncIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each call is independent of the other, so the two tables end with identical columns
            // and separately named indexes.
            AddIdentity(migrationBuilder, "SalesOrders");
            AddIdentity(migrationBuilder, "PurchaseOrders");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops in the same table order Up used; each table's own index is removed before its
            // columns.
            DropIdentity(migrationBuilder, "SalesOrders");
            DropIdentity(migrationBuilder, "PurchaseOrders");
        }

        /// <summary>
        /// The index name is put together from the table, so for SalesOrders it becomes
        /// IX_SalesOrders_CloudDocumentSyncId. DropIdentity builds the same string, so changing the
        /// pattern in one helper without the other would leave Down looking for an index that does
        /// not exist.
        /// </summary>
        private static void AddIdentity(MigrationBuilder migrationBuilder, string table)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: table,
                type: "TEXT",
                nullable: true);

            // Existing orders start at revision 0; the Ledgers migration starts its rows at 1
            // instead.
            migrationBuilder.AddColumn<long>(
                name: "SyncRevision",
                table: table,
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Non-null GUIDs remain unique; legacy rows can safely stay unstamped.
            migrationBuilder.CreateIndex(
                name: "IX_" + table + "_CloudDocumentSyncId",
                table: table,
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");
        }

        /// <summary>
        /// Removes the index first, then the id column and the revision counter it no longer
        /// covers.
        /// </summary>
        private static void DropIdentity(MigrationBuilder migrationBuilder, string table)
        {
            migrationBuilder.DropIndex(name: "IX_" + table + "_CloudDocumentSyncId", table: table);
            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: table);
            migrationBuilder.DropColumn(name: "SyncRevision", table: table);
        }
    }
}
