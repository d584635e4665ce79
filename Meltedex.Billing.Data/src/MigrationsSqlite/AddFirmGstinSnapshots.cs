/*
 * Adds a FirmGstinSnapshot column to five document tables and backfills it in the same pass. Up
 * and Down walk the same fixed table list, so both always touch the same tables.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <summary>
    /// Snapshots the issuing firm's GSTIN on every document. Existing rows
    /// are backfilled with the company's *current* GSTIN; rows under GST
    /// scheme 2 backfill as ''.
    /// </summary>
    [DbContext(typeof(BillingDbContext))]
    [Migration("20261029000200_AddFirmGstinSnapshots")]
    public sealed class AddFirmGstinSnapshots : Migration
    {
        /// <summary>
        /// Shared by Up and Down. A table added here gets the column and is backfilled on Up, and
        /// loses the column on Down.
        /// </summary>
        private static readonly string[] _tables =
        {
            "SalesInvoices", "PurchaseInvoices", "CreditNotes", "DebitNotes", "ExpenseEntries"
        };

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each table gets its column before its UPDATE runs. The backfill takes the GSTIN of
            // the company with the lowest Id. If Companies is empty, the subquery returns no row
            // and the snapshot stays NULL rather than ''. A row whose GstSchemeSnapshot is NULL
            // fails the '= 2' test and takes the ELSE branch.
            foreach (var table in _tables)
            {
                // The interpolated table name comes only from the fixed list above, never from
                // input.
                migrationBuilder.AddColumn<string>(
                    name: "FirmGstinSnapshot",
                    table: table,
                    type: "TEXT",
                    maxLength: 15,
                    nullable: true);

                // Backfill: scheme 2 rows blank; other rows pull current GSTIN.
                migrationBuilder.Sql(
                    $@"UPDATE {table}
                       SET FirmGstinSnapshot = CASE
                           WHEN GstSchemeSnapshot = 2 THEN ''
                           ELSE (SELECT COALESCE(Gstin, '') FROM Companies ORDER BY Id LIMIT 1)
                       END;");
            }
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var table in _tables)
            {
                migrationBuilder.DropColumn(name: "FirmGstinSnapshot", table: table);
            }
        }
    }
}
