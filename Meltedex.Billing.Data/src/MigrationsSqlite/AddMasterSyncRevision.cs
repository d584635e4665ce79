/*
 * Defines an Entity Framework Core migration for the SQLite billing database. Up sends each of the
 * five table names through one helper, which adds the same SyncRevision column. Down drops that
 * column from the same five tables, so rolling back leaves the table layout as it was before.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Meltedex.Billing.Data;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <summary>
    /// These attributes bind the migration to BillingDbContext and give it the id that migration
    /// history stores and sorts by.
    /// </summary>
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260829100000_AddMasterSyncRevision")]
    public class AddMasterSyncRevision : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null, so SQLite needs its default to fill rows that already exist;
            // each of them starts at revision 1.
            AddRevision(migrationBuilder, "Units");
            AddRevision(migrationBuilder, "Parties");
            AddRevision(migrationBuilder, "Items");
            AddRevision(migrationBuilder, "ItemBatches");
            AddRevision(migrationBuilder, "FinancialYears");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column name here must match the name AddRevision uses, or rollback will fail on
            // each table.
            migrationBuilder.DropColumn("SyncRevision", "Units");
            migrationBuilder.DropColumn("SyncRevision", "Parties");
            migrationBuilder.DropColumn("SyncRevision", "Items");
            migrationBuilder.DropColumn("SyncRevision", "ItemBatches");
            migrationBuilder.DropColumn("SyncRevision", "FinancialYears");
        }

        /// <summary>
        /// Sharing one helper keeps the column's type, nullability and default the same in every
        /// table.
        /// </summary>
        private static void AddRevision(MigrationBuilder migrationBuilder, string table)
            => migrationBuilder.AddColumn<long>(
                name: "SyncRevision",
                table: table,
                type: "INTEGER",
                nullable: false,
                defaultValue: 1L);
    }
}
