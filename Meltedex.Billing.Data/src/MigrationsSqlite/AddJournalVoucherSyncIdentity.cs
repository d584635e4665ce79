/*
 * Adds a nullable CloudDocumentSyncId to JournalVouchers with a filtered unique index, leaving
 * existing vouchers NULL. Down reverses this by dropping the index, then the column.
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
    [Migration("20260830180000_AddJournalVoucherSyncIdentity")]
    public class AddJournalVoucherSyncIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default and no backfill, so the column can be added to a populated table as is.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "JournalVouchers",
                type: "TEXT",
                nullable: true);

            // The IS NOT NULL filter means uniqueness binds only stamped vouchers; any number of
            // rows may stay NULL.
            migrationBuilder.CreateIndex(
                name: "IX_JournalVouchers_CloudDocumentSyncId",
                table: "JournalVouchers",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is removed first, then the column beneath it.
            migrationBuilder.DropIndex(
                name: "IX_JournalVouchers_CloudDocumentSyncId",
                table: "JournalVouchers");

            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "JournalVouchers");
        }
    }
}
