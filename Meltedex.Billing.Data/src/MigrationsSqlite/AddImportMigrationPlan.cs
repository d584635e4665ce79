/*
 * Creates ImportMigrationPlans, one row per company, to record the progress of a data import. Each
 * row holds the chosen start date, when the import began, and one nullable UTC timestamp for each
 * stage: items, stock, parties, outstanding, ledgers and the totals check. A stage column stays
 * NULL until something writes it. The plan is tied to its company by a cascading foreign key, and
 * Down drops the table with all recorded progress.
 */
#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BillingDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261104000200_AddImportMigrationPlan")]
public sealed class AddImportMigrationPlan : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // DateTime values are stored as TEXT, so ordering relies on EF Core's fixed text format
        // for dates.
        migrationBuilder.CreateTable(
            name: "ImportMigrationPlans",
            columns: table => new
            {
                CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ItemsSavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                StockSavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                PartiesSavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                OutstandingSavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                LedgersSavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                TotalsCheckedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                // CompanyId is the key, so a company has at most one plan. A second insert for the
                // same company fails instead of starting a parallel plan.
                table.PrimaryKey("PK_ImportMigrationPlans", x => x.CompanyId);
                // Cascade means deleting a company also deletes its import plan.
                table.ForeignKey(
                    name: "FK_ImportMigrationPlans_Companies_CompanyId",
                    column: x => x.CompanyId,
                    principalTable: "Companies",
                    principalColumn: "Id",
                    onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            });
    }

    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("ImportMigrationPlans");
    }
}
