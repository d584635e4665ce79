/*
 * Extends CloudPullCursors with two progress columns: a nullable UTC timestamp and a boolean flag.
 * Down drops exactly those two columns, so applying and then reverting this migration returns the
 * table to its earlier shape.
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
    [Migration("20260829200000_AddPullCursorProgress")]
    public class AddPullCursorProgress : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default is given, so every existing cursor row holds NULL here after the column
            // is added.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastPullAtUtc",
                table: "CloudPullCursors",
                nullable: true);

            // NOT NULL needs a value for every row already in the table, so existing cursors
            // receive false through the default.
            migrationBuilder.AddColumn<bool>(
                name: "LastPageHadMore",
                table: "CloudPullCursors",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the same columns Up added, in the same order; neither column carries an index,
            // so nothing has to be removed first.
            migrationBuilder.DropColumn(
                name: "LastPullAtUtc",
                table: "CloudPullCursors");

            migrationBuilder.DropColumn(
                name: "LastPageHadMore",
                table: "CloudPullCursors");
        }
    }
}
