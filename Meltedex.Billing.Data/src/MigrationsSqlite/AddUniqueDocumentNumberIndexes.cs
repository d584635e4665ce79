/*
 * Makes each document number unique within its financial year, using one composite unique index on
 * each of four voucher tables and on the sales and purchase order tables. Up and Down call shared
 * helpers that build the index name from the same pattern, so a rollback finds exactly the index
 * that Up made.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260825120000_AddUniqueDocumentNumberIndexes")]
    public class AddUniqueDocumentNumberIndexes : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            Create(migrationBuilder, "PaymentVouchers", "VoucherNumber");
            Create(migrationBuilder, "ReceiptVouchers", "VoucherNumber");
            Create(migrationBuilder, "JournalVouchers", "VoucherNumber");
            Create(migrationBuilder, "ProductionVouchers", "VoucherNumber");
            Create(migrationBuilder, "SalesOrders", "OrderNumber");
            Create(migrationBuilder, "PurchaseOrders", "OrderNumber");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            Drop(migrationBuilder, "PaymentVouchers", "VoucherNumber");
            Drop(migrationBuilder, "ReceiptVouchers", "VoucherNumber");
            Drop(migrationBuilder, "JournalVouchers", "VoucherNumber");
            Drop(migrationBuilder, "ProductionVouchers", "VoucherNumber");
            Drop(migrationBuilder, "SalesOrders", "OrderNumber");
            Drop(migrationBuilder, "PurchaseOrders", "OrderNumber");
        }

        /// <summary>
        /// For example, SalesOrders and OrderNumber give
        /// IX_SalesOrders_FinancialYearId_OrderNumber. The same number may recur in a different
        /// year, but Up fails if a table already holds a duplicate within one year.
        /// </summary>
        private static void Create(MigrationBuilder migrationBuilder, string table, string numberColumn) =>
            migrationBuilder.CreateIndex(
                $"IX_{table}_FinancialYearId_{numberColumn}",
                table,
                new[] { "FinancialYearId", numberColumn },
                unique: true);

        /// <summary>
        /// This must build the name exactly as Create does, or the drop will not find the index.
        /// </summary>
        private static void Drop(MigrationBuilder migrationBuilder, string table, string numberColumn) =>
            migrationBuilder.DropIndex($"IX_{table}_FinancialYearId_{numberColumn}", table);
    }
}
