/*
 * Gives ReceiptVouchers and PaymentVouchers the same nullable CloudDocumentSyncId column, each
 * with its own filtered unique index. Existing vouchers are not backfilled and keep NULL. Down
 * removes both indexes before the two columns.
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
    [Migration("20260830120000_AddSettlementVoucherSyncIdentity")]
    public class AddSettlementVoucherSyncIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so the column can be added to a populated table without
            // supplying a value.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "ReceiptVouchers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "PaymentVouchers",
                type: "TEXT",
                nullable: true);

            // The filter keeps NULL rows out of the index, so any number of unstamped receipts can
            // coexist. A non-NULL Guid may appear on at most one receipt, and a second row given
            // the same value fails on insert or update.
            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_CloudDocumentSyncId",
                table: "ReceiptVouchers",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");

            // Same rule for payments; uniqueness is checked per table, so one Guid value could sit
            // on a receipt and a payment at once.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentVouchers_CloudDocumentSyncId",
                table: "PaymentVouchers",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are dropped before the columns they cover.
            migrationBuilder.DropIndex(
                name: "IX_ReceiptVouchers_CloudDocumentSyncId",
                table: "ReceiptVouchers");

            migrationBuilder.DropIndex(
                name: "IX_PaymentVouchers_CloudDocumentSyncId",
                table: "PaymentVouchers");

            // Dropping the columns discards every stamped id on both tables.
            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "ReceiptVouchers");
            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "PaymentVouchers");
        }
    }
}
