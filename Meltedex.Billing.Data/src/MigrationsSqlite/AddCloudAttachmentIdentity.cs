/*
 * Adds cloud upload tracking to DocumentAttachments: a nullable CloudAttachmentId, a state and an
 * attempt counter that both start at 0, a nullable next-attempt time and a short error code. A
 * unique index goes on CloudAttachmentId, and a plain index goes on the Sha256 column, which
 * already exists. Down drops both indexes, then the five added columns, and leaves Sha256 in
 * place.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260925090000_AddCloudAttachmentIdentity")]
    public class AddCloudAttachmentIdentity : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing attachment holds NULL here after the
            // upgrade.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudAttachmentId",
                table: "DocumentAttachments",
                type: "TEXT",
                nullable: true);

            // NOT NULL with default 0, so every existing attachment gets state 0.
            migrationBuilder.AddColumn<int>(
                name: "CloudState",
                table: "DocumentAttachments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Every existing attachment starts with zero upload attempts.
            migrationBuilder.AddColumn<int>(
                name: "CloudUploadAttempts",
                table: "DocumentAttachments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Declared as TEXT, like the other Guid and DateTime columns in these migrations;
            // existing rows hold NULL.
            migrationBuilder.AddColumn<DateTime>(
                name: "CloudNextAttemptAtUtc",
                table: "DocumentAttachments",
                type: "TEXT",
                nullable: true);

            // maxLength 64 is recorded for the model; SQLite TEXT does not enforce the cap.
            migrationBuilder.AddColumn<string>(
                name: "CloudLastErrorCode",
                table: "DocumentAttachments",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Unlike the document sync ids, this unique index has no IS NOT NULL filter. It still
            // builds over existing rows that are all NULL, because SQLite treats NULLs in a unique
            // index as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentAttachments_CloudAttachmentId",
                table: "DocumentAttachments",
                column: "CloudAttachmentId",
                unique: true);

            // Non-unique, so several attachments with identical content and the same hash are
            // allowed. Sha256 is not added in this migration, so the column must already exist.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentAttachments_Sha256",
                table: "DocumentAttachments",
                column: "Sha256");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both indexes go first; Sha256 keeps its column, and only the index on it is removed.
            migrationBuilder.DropIndex(name: "IX_DocumentAttachments_CloudAttachmentId", table: "DocumentAttachments");
            migrationBuilder.DropIndex(name: "IX_DocumentAttachments_Sha256", table: "DocumentAttachments");
            // Drops the five columns Up added, in the order Up created them.
            migrationBuilder.DropColumn(name: "CloudAttachmentId", table: "DocumentAttachments");
            migrationBuilder.DropColumn(name: "CloudState", table: "DocumentAttachments");
            migrationBuilder.DropColumn(name: "CloudUploadAttempts", table: "DocumentAttachments");
            migrationBuilder.DropColumn(name: "CloudNextAttemptAtUtc", table: "DocumentAttachments");
            migrationBuilder.DropColumn(name: "CloudLastErrorCode", table: "DocumentAttachments");
        }
    }
}
