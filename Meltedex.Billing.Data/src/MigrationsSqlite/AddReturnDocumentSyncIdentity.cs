/*
 * Adds a nullable CloudDocumentSyncId to CreditNotes and DebitNotes, with a filtered unique index
 * on each, so a non-NULL id identifies at most one note per table. Existing notes keep NULL. Down
 * drops both indexes first and then both columns.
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
    [Migration("20260830150000_AddReturnDocumentSyncIdentity")]
    public class AddReturnDocumentSyncIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default is given, so existing credit notes stay NULL and adding the column never
            // needs a backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "CreditNotes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CloudDocumentSyncId",
                table: "DebitNotes",
                type: "TEXT",
                nullable: true);

            // Only non-NULL values take part in the uniqueness check, so unstamped notes never
            // conflict with one another.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_CloudDocumentSyncId",
                table: "CreditNotes",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");

            // Uniqueness is per table, so the two note tables are checked independently of each
            // other.
            migrationBuilder.CreateIndex(
                name: "IX_DebitNotes_CloudDocumentSyncId",
                table: "DebitNotes",
                column: "CloudDocumentSyncId",
                unique: true,
                filter: "\"CloudDocumentSyncId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Index removal comes before column removal, the mirror of Up.
            migrationBuilder.DropIndex(
                name: "IX_CreditNotes_CloudDocumentSyncId",
                table: "CreditNotes");

            migrationBuilder.DropIndex(
                name: "IX_DebitNotes_CloudDocumentSyncId",
                table: "DebitNotes");

            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "CreditNotes");
            migrationBuilder.DropColumn(name: "CloudDocumentSyncId", table: "DebitNotes");
        }
    }
}
