/*
 * Moves the SQLite schema forward by adding GST scheme and composition settings to companies,
 * scheme snapshots and composition levy amounts to documents, and a dated table of company scheme
 * periods. Up runs in a fixed order: the company columns are added, GstSchemeEffectiveFrom is
 * backfilled from financial years, the document columns are added, the period table and its
 * indexes are created, and one open period per company is seeded last. The seed reads
 * Companies.GstScheme, which Up does not add, so that column must already exist. Down drops the
 * period table first and then every added column, so snapshot values and period history are lost
 * on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <inheritdoc />
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260810170000_AddGstSchemeSnapshotsAndCompositionLevy")]
    public class AddGstSchemeSnapshotsAndCompositionLevy : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Company GST settings
            migrationBuilder.AddColumn<int>(name: "CompositionCategory", table: "Companies", type: "INTEGER", nullable: false, defaultValue: 0);
            // Nullable so that existing rows can take the column empty and be filled by the
            // backfill below, which must run after this line. For a company with no FinancialYears
            // rows, MIN returns NULL and the column stays NULL, so the seed later falls back to
            // CURRENT_TIMESTAMP for that company's period start.
            migrationBuilder.AddColumn<DateTime>(name: "GstSchemeEffectiveFrom", table: "Companies", type: "TEXT", nullable: true);

            // Backfill: existing companies were always under the *current* company-level GST setting
            // throughout all of their (existing) financial years. Approximate the historical change
            // date as the earliest financial-year start date.
            migrationBuilder.Sql(
                "UPDATE Companies SET GstSchemeEffectiveFrom = (SELECT MIN(StartDate) FROM FinancialYears WHERE FinancialYears.CompanyId = Companies.Id) WHERE GstSchemeEffectiveFrom IS NULL;",
                suppressTransaction: false);

            // Snapshots on transactional tables
            migrationBuilder.AddColumn<int>(name: "GstSchemeSnapshot", table: "SalesInvoices", type: "INTEGER", nullable: false, defaultValue: 0);
            // Existing invoices take the default 0 in both snapshot columns, and Up writes no
            // other value into them.
            migrationBuilder.AddColumn<int>(name: "CompositionCategorySnapshot", table: "SalesInvoices", type: "INTEGER", nullable: false, defaultValue: 0);
            // SQLite has no decimal type, so EF Core stores these amounts as TEXT, and existing
            // rows start at 0m.
            migrationBuilder.AddColumn<decimal>(name: "CompositionTurnover", table: "SalesInvoices", type: "TEXT", nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>(name: "CompositionCgstAmount", table: "SalesInvoices", type: "TEXT", nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>(name: "CompositionSgstAmount", table: "SalesInvoices", type: "TEXT", nullable: false, defaultValue: 0m);
            // Item-level turnover sits beside the invoice-level column of the same name on
            // SalesInvoices.
            migrationBuilder.AddColumn<decimal>(name: "CompositionTurnover", table: "SalesInvoiceItems", type: "TEXT", nullable: false, defaultValue: 0m);

            // Purchase invoices get only the scheme snapshot, with no composition category or levy
            // amounts.
            migrationBuilder.AddColumn<int>(name: "GstSchemeSnapshot", table: "PurchaseInvoices", type: "INTEGER", nullable: false, defaultValue: 0);

            // Credit notes mirror the sales invoice columns one for one, including item-level
            // turnover.
            migrationBuilder.AddColumn<int>(name: "GstSchemeSnapshot", table: "CreditNotes", type: "INTEGER", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<int>(name: "CompositionCategorySnapshot", table: "CreditNotes", type: "INTEGER", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<decimal>(name: "CompositionTurnover", table: "CreditNotes", type: "TEXT", nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>(name: "CompositionCgstAmount", table: "CreditNotes", type: "TEXT", nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>(name: "CompositionSgstAmount", table: "CreditNotes", type: "TEXT", nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>(name: "CompositionTurnover", table: "CreditNoteItems", type: "TEXT", nullable: false, defaultValue: 0m);

            // Debit notes and expense entries, like purchase invoices, record only the scheme.
            migrationBuilder.AddColumn<int>(name: "GstSchemeSnapshot", table: "DebitNotes", type: "INTEGER", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<int>(name: "GstSchemeSnapshot", table: "ExpenseEntries", type: "INTEGER", nullable: false, defaultValue: 0);

            // Company GST scheme period history.
            migrationBuilder.CreateTable(
                name: "CompanyGstSchemePeriods",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    EffectiveFrom = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EffectiveTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    GstScheme = table.Column<int>(type: "INTEGER", nullable: false),
                    CompositionCategory = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanyGstSchemePeriods", x => x.Id);
                    // Cascade delete means that removing a company also removes all of its period
                    // rows.
                    table.ForeignKey(
                        name: "FK_CompanyGstSchemePeriods_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique per company and start date, so two periods of one company cannot begin at the
            // same instant. The seed inserts exactly one row per company, so it cannot clash with
            // this index.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyGstSchemePeriods_CompanyId_EffectiveFrom",
                table: "CompanyGstSchemePeriods",
                columns: new[] { "CompanyId", "EffectiveFrom" },
                unique: true);

            // Non-unique, because a company may have several rows with the same end date, such as
            // the NULL end that the seed writes.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyGstSchemePeriods_CompanyId_EffectiveTo",
                table: "CompanyGstSchemePeriods",
                columns: new[] { "CompanyId", "EffectiveTo" });

            // Seed one current period per company from its current GST settings.
            migrationBuilder.Sql(
                "INSERT INTO CompanyGstSchemePeriods (CompanyId, EffectiveFrom, EffectiveTo, GstScheme, CompositionCategory, CreatedAt) " +
                "SELECT Id, COALESCE(GstSchemeEffectiveFrom, CURRENT_TIMESTAMP), NULL, GstScheme, CompositionCategory, CURRENT_TIMESTAMP FROM Companies;",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the Companies columns are removed, since its rows reference Companies
            // through the cascading foreign key.
            migrationBuilder.DropTable(name: "CompanyGstSchemePeriods");

            // The company settings and backfilled effective dates are discarded, and no later step
            // restores them.
            migrationBuilder.DropColumn(name: "CompositionCategory", table: "Companies");
            migrationBuilder.DropColumn(name: "GstSchemeEffectiveFrom", table: "Companies");

            // Each drop undoes one AddColumn from Up, table by table and in the same order.
            migrationBuilder.DropColumn(name: "GstSchemeSnapshot", table: "SalesInvoices");
            migrationBuilder.DropColumn(name: "CompositionCategorySnapshot", table: "SalesInvoices");
            migrationBuilder.DropColumn(name: "CompositionTurnover", table: "SalesInvoices");
            migrationBuilder.DropColumn(name: "CompositionCgstAmount", table: "SalesInvoices");
            migrationBuilder.DropColumn(name: "CompositionSgstAmount", table: "SalesInvoices");
            migrationBuilder.DropColumn(name: "CompositionTurnover", table: "SalesInvoiceItems");

            migrationBuilder.DropColumn(name: "GstSchemeSnapshot", table: "PurchaseInvoices");

            migrationBuilder.DropColumn(name: "GstSchemeSnapshot", table: "CreditNotes");
            migrationBuilder.DropColumn(name: "CompositionCategorySnapshot", table: "CreditNotes");
            migrationBuilder.DropColumn(name: "CompositionTurnover", table: "CreditNotes");
            migrationBuilder.DropColumn(name: "CompositionCgstAmount", table: "CreditNotes");
            migrationBuilder.DropColumn(name: "CompositionSgstAmount", table: "CreditNotes");
            migrationBuilder.DropColumn(name: "CompositionTurnover", table: "CreditNoteItems");

            migrationBuilder.DropColumn(name: "GstSchemeSnapshot", table: "DebitNotes");
            migrationBuilder.DropColumn(name: "GstSchemeSnapshot", table: "ExpenseEntries");
        }
    }
}
