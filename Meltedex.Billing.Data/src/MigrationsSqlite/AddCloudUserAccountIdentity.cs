/*
 * Adds a nullable CloudUserAccountId to Users, with a filtered unique index so that a given
 * account id links to at most one local user. Existing users keep NULL. Down drops the index and
 * then the column.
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
    [Migration("20260920071013_AddCloudUserAccountIdentity")]
    public class AddCloudUserAccountIdentity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default is given, so every existing user starts unlinked with NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "CloudUserAccountId",
                table: "Users",
                type: "TEXT",
                nullable: true);

            // NULL rows are left out of the index, so any number of unlinked users can coexist;
            // assigning one account id to a second user fails.
            migrationBuilder.CreateIndex(
                name: "IX_Users_CloudUserAccountId",
                table: "Users",
                column: "CloudUserAccountId",
                unique: true,
                filter: "\"CloudUserAccountId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removed before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_Users_CloudUserAccountId",
                table: "Users");

            migrationBuilder.DropColumn(
                name: "CloudUserAccountId",
                table: "Users");
        }
    }
}
