/*
 * Adds a link state and an activation time to CloudFirmLinks, then copies LinkedAtUtc into the new
 * activation column for rows that already exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260827140000_AddCloudFirmLinkState")]
    public class AddCloudFirmLinkState : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite can add a NOT NULL column to a table that already has rows only if the column
            // has a default, so each existing row gets LinkState 1.
            migrationBuilder.AddColumn<int>(
                name: "LinkState",
                table: "CloudFirmLinks",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<DateTime>(
                name: "ActivatedAtUtc",
                table: "CloudFirmLinks",
                type: "TEXT",
                nullable: true);

            // This must run after the AddColumn step. Only rows whose ActivatedAtUtc is still NULL
            // change, and each takes its own LinkedAtUtc value.
            migrationBuilder.Sql(
                "UPDATE CloudFirmLinks SET ActivatedAtUtc = LinkedAtUtc WHERE ActivatedAtUtc IS NULL;",
                suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "LinkState", table: "CloudFirmLinks");
            migrationBuilder.DropColumn(name: "ActivatedAtUtc", table: "CloudFirmLinks");
        }
    }
}
