/*
 * Gives ExpenseEntries and ExpensePayments each a nullable CloudDocumentSyncId with its own
 * filtered unique index. Existing rows stay NULL and are not backfilled. Down drops both indexes
 * and then both columns.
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
    [Migration("20260920120000_AddExpenseSyncIdentity")]
    public class AddExpenseSyncIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so the column is added to a populated table without a
            // value.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "ExpenseEntries",
                type: "TEXT",
                nullable: true);

            // The same column on the payments table; it is independent of the entries column and
            // has no link to it at the database level.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "ExpensePayments",
                type: "TEXT",
                nullable: true);

            // The IS NOT NULL filter restricts uniqueness to stamped entries; any number of
            // entries can remain NULL.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntries_CloudDocumentSyncId",
                table: "ExpenseEntries",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");

            // Checked only within ExpensePayments, so one Guid value could appear on an entry and
            // on a payment without conflict.
            migrationBuilder.CreateIndex(
                name: "IX_ExpensePayments_CloudDocumentSyncId",
                table: "ExpensePayments",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both indexes are removed before the columns they cover.
            migrationBuilder.DropIndex(
                name: "IX_ExpenseEntries_CloudDocumentSyncId",
                table: "ExpenseEntries");

            migrationBuilder.DropIndex(
                name: "IX_ExpensePayments_CloudDocumentSyncId",
                table: "ExpensePayments");

            // Dropping the columns discards any ids already stamped on entries and payments.
            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "ExpenseEntries");
            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "ExpensePayments");
        }
    }
}
