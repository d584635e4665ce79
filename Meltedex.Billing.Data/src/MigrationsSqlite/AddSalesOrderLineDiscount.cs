/*
 * Adds DiscountPercent and DiscountAmount columns to SalesOrderItems, and Down drops them again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260820090000_AddSalesOrderLineDiscount")]
    public class AddSalesOrderLineDiscount : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.AddColumn<decimal>("DiscountPercent", "SalesOrderItems", "TEXT", defaultValue: 0m); migrationBuilder.AddColumn<decimal>("DiscountAmount", "SalesOrderItems", "TEXT", defaultValue: 0m); } protected override void Down(MigrationBuilder migrationBuilder) { migrationBuilder.DropColumn("DiscountPercent", "SalesOrderItems"); migrationBuilder.DropColumn("DiscountAmount", "SalesOrderItems"); } }
}
