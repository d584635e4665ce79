/*
 * Sets IsCredit on opening sales and purchase invoices that are in Status 1, not yet credit, and
 * still have a balance due. Both statements apply the same balance rule, each to its own table.
 */
#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BillingDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261104000100_RepairOpeningDocumentCredit")]
public sealed class RepairOpeningDocumentCredit : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Balance is GrandTotal minus PaidNowAmount minus all settlements for this invoice with
        // InvoiceType 1. COALESCE turns "no settlements" into 0. For example, 1000 - 400 - 550 =
        // 50 is over 0.005, so the invoice is flagged. With 600 settled the balance is 0 and the
        // invoice is left alone. The 0.005 margin keeps rounding residue such as 0.004 from
        // marking an invoice as credit.
        migrationBuilder.Sql(
            """
            UPDATE SalesInvoices
            SET IsCredit = 1
            WHERE IsOpeningDocument = 1 AND Status = 1 AND IsCredit = 0
              AND GrandTotal - PaidNowAmount - COALESCE((
                  SELECT SUM(s.Amount) FROM InvoiceSettlements s
                  WHERE s.InvoiceType = 1 AND s.InvoiceId = SalesInvoices.Id
              ), 0) > 0.005;
            """);

        // Same rule for purchases, with settlements matched on InvoiceType 2 so sales settlements
        // with the same Id never count.
        migrationBuilder.Sql(
            """
            UPDATE PurchaseInvoices
            SET IsCredit = 1
            WHERE IsOpeningDocument = 1 AND Status = 1 AND IsCredit = 0
              AND GrandTotal - PaidNowAmount - COALESCE((
                  SELECT SUM(s.Amount) FROM InvoiceSettlements s
                  WHERE s.InvoiceType = 2 AND s.InvoiceId = PurchaseInvoices.Id
              ), 0) > 0.005;
            """);
    }

    /// <summary>
    /// Rolling back leaves IsCredit = 1 on every row this set, since Down does nothing.
    /// </summary>
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder) { }
}
