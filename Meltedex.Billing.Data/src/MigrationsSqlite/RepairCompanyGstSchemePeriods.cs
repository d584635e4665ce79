/*
 * Creates the per-company GST scheme history table if it is missing, then seeds it. Up runs three
 * steps in order: table, then indexes, then backfill. Each step is guarded, so a second run
 * changes nothing. The backfill copies each company's current scheme into one open-ended period.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Meltedex.Billing.Data.MigrationsSqlite;

/// <summary>
/// Reconciles a database in which the per-company GST-scheme schema may
/// already exist: it creates the schema idempotently and backfills the
/// effective-dated ledger so it is never empty.
/// </summary>
[DbContext(typeof(BillingDbContext))]
[Migration("20260812153000_RepairCompanyGstSchemePeriods")]
public class RepairCompanyGstSchemePeriods : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // If the table already exists, even with different columns, this statement leaves it
        // untouched.
        migrationBuilder.Sql(@"CREATE TABLE IF NOT EXISTS ""CompanyGstSchemePeriods"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_CompanyGstSchemePeriods"" PRIMARY KEY AUTOINCREMENT,
    ""CompanyId"" INTEGER NOT NULL,
    ""EffectiveFrom"" TEXT NOT NULL,
    ""EffectiveTo"" TEXT NULL,
    ""GstScheme"" INTEGER NOT NULL,
    ""CompositionCategory"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""CreatedBy"" TEXT NULL,
    ""ModifiedAt"" TEXT NULL,
    ""ModifiedBy"" TEXT NULL,
    CONSTRAINT ""FK_CompanyGstSchemePeriods_Companies_CompanyId""
        FOREIGN KEY (""CompanyId"") REFERENCES ""Companies"" (""Id"") ON DELETE CASCADE
);");

        // The unique pair stops a company from having two periods that start at the same instant.
        migrationBuilder.Sql(@"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CompanyGstSchemePeriods_CompanyId_EffectiveFrom"" ON ""CompanyGstSchemePeriods"" (""CompanyId"", ""EffectiveFrom"");",
            suppressTransaction: false);
        migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_CompanyGstSchemePeriods_CompanyId_EffectiveTo"" ON ""CompanyGstSchemePeriods"" (""CompanyId"", ""EffectiveTo"");",
            suppressTransaction: false);

        // Companies that already have a period are skipped. A company whose GstSchemeEffectiveFrom
        // is null gets a period starting at migration time, and the null EffectiveTo marks that
        // period as still current.
        migrationBuilder.Sql(@"INSERT INTO ""CompanyGstSchemePeriods""
    (""CompanyId"", ""EffectiveFrom"", ""EffectiveTo"", ""GstScheme"", ""CompositionCategory"", ""CreatedAt"")
SELECT c.""Id"", COALESCE(c.""GstSchemeEffectiveFrom"", CURRENT_TIMESTAMP), NULL,
       c.""GstScheme"", c.""CompositionCategory"", CURRENT_TIMESTAMP
FROM ""Companies"" c
WHERE NOT EXISTS (
    SELECT 1 FROM ""CompanyGstSchemePeriods"" p WHERE p.""CompanyId"" = c.""Id""
);");
    }

    /// <summary>
    /// Reverting leaves the table, its indexes and the seeded rows in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Intentionally irreversible: data-repair migration.
    }
}
