/*
 * Lets each DebitNoteItems row carry an optional OriginalPurchaseInvoiceItemId and indexes it for
 * lookups by that value. Down drops the index and then the column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <inheritdoc />
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260830170000_AddPurchaseReturnSourceLine")]
    public class AddPurchaseReturnSourceLine : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing debit-note line holds NULL after the
            // upgrade.
            migrationBuilder.AddColumn<int>(
                name: "OriginalPurchaseInvoiceItemId",
                table: "DebitNoteItems",
                type: "INTEGER",
                nullable: true);

            // The index is not unique, so several debit-note lines may name the same purchase
            // invoice item, for example two separate returns against one purchased line.
            migrationBuilder.CreateIndex(
                name: "IX_DebitNoteItems_OriginalPurchaseInvoiceItemId",
                table: "DebitNoteItems",
                column: "OriginalPurchaseInvoiceItemId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the index before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_DebitNoteItems_OriginalPurchaseInvoiceItemId",
                table: "DebitNoteItems");

            migrationBuilder.DropColumn(name: "OriginalPurchaseInvoiceItemId", table: "DebitNoteItems");
        }
    }
}
