/*
 * Adds nullable GstSchemeSnapshot and FirmGstinSnapshot columns to CloudCutoverDocumentRows,
 * matching the snapshot names used on the document tables. No backfill runs, so existing cutover
 * rows keep NULL in both. Down drops both columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20261029000400_AddCutoverGstSnapshots")]
    public sealed class AddCutoverGstSnapshots : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // INTEGER, like the scheme values the other snapshots compare against 2.
            migrationBuilder.AddColumn<int>(
                name: "GstSchemeSnapshot",
                table: "CloudCutoverDocumentRows",
                type: "INTEGER",
                nullable: true);

            // 15 characters, the same cap used for FirmGstinSnapshot on the document tables.
            migrationBuilder.AddColumn<string>(
                name: "FirmGstinSnapshot",
                table: "CloudCutoverDocumentRows",
                type: "TEXT",
                maxLength: 15,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "GstSchemeSnapshot", table: "CloudCutoverDocumentRows");
            migrationBuilder.DropColumn(name: "FirmGstinSnapshot", table: "CloudCutoverDocumentRows");
        }
    }
}
