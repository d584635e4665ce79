/*
 * Adds a nullable hash column and a failed-attempt counter to Users, and Down drops them in the
 * reverse order of creation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <summary>
    /// Adds the quick-unlock PIN columns to <c>Users</c>. Nullable /
    /// defaulted, so existing rows are unaffected.
    /// </summary>
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260912090000_AddUserQuickPin")]
    public class AddUserQuickPin : Migration
    {
        /// <summary>
        /// Adds the hash first, then the counter; neither column is indexed.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // maxLength 100 is recorded for the model; a SQLite TEXT column does not itself
            // enforce that length.
            migrationBuilder.AddColumn<string>(
                name: "QuickPinHash",
                table: "Users",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            // NOT NULL with default 0, so every existing user starts with zero failed attempts.
            migrationBuilder.AddColumn<int>(
                name: "QuickPinFailedAttempts",
                table: "Users",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no index on either column, both drops can run directly.
            migrationBuilder.DropColumn(name: "QuickPinFailedAttempts", table: "Users");
            migrationBuilder.DropColumn(name: "QuickPinHash", table: "Users");
        }
    }
}
