/*
 * Adds a nullable integer CreditDays column to PurchaseInvoices, and Down drops it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260822090000_AddPurchaseInvoiceCreditDays")]
    public class AddPurchaseInvoiceCreditDays : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.AddColumn<int>("CreditDays", "PurchaseInvoices", "INTEGER", nullable: true); } protected override void Down(MigrationBuilder migrationBuilder) { migrationBuilder.DropColumn("CreditDays", "PurchaseInvoices"); } }
}
