/*
 * Adds a non-null revision counter to company records, with existing rows starting at 1. Down
 * drops it again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260925170000_AddFirmProfileRevision")]
    public sealed class AddFirmProfileRevision : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 1 fills every existing row, so no separate data step is needed for
            // the NOT NULL column.
            migrationBuilder.AddColumn<long>("ProfileRevision", "Companies", "INTEGER", nullable: false, defaultValue: 1L);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn("ProfileRevision", "Companies");
        }
    }
}
