/*
 * Adds a nullable CloudDocumentSyncId to StockTransactions with a filtered unique index, leaving
 * existing transactions NULL. Down removes the index, then the column.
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
    [Migration("20260915120000_AddStockAdjustmentSyncIdentity")]
    public class AddStockAdjustmentSyncIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default and no backfill, so rows present before the upgrade keep NULL in this
            // column.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "StockTransactions",
                type: "TEXT",
                nullable: true);

            // The filter confines uniqueness to non-NULL ids, so many unstamped transactions can
            // exist while a stamped Guid stays on one row.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransactions_CloudDocumentSyncId",
                table: "StockTransactions",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Index first, since it covers the column dropped next.
            migrationBuilder.DropIndex(
                name: "IX_StockTransactions_CloudDocumentSyncId",
                table: "StockTransactions");

            migrationBuilder.DropColumn(
                name: "CloudDocumentSyncId",
                table: "StockTransactions");
        }
    }
}
