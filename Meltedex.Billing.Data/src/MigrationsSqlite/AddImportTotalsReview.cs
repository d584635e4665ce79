/*
 * Adds a nullable, unbounded TotalsReviewJson text column to ImportMigrationPlans. It requires
 * that table to exist, so it runs after AddImportMigrationPlan in migration-id order. Existing
 * plans start with NULL.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Meltedex.Billing.Data.MigrationsSqlite;

[DbContext(typeof(BillingDbContext))]
[Migration("20261104000300_AddImportTotalsReview")]
public sealed class AddImportTotalsReview : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "TotalsReviewJson",
            table: "ImportMigrationPlans",
            type: "TEXT",
            nullable: true);
    }

    /// <summary>
    /// Any stored totals review is lost when this column is dropped.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "TotalsReviewJson",
            table: "ImportMigrationPlans");
    }
}
