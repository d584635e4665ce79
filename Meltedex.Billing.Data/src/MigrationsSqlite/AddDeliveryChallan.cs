/*
 * Adds delivery-challan fields to SalesOrders: a non-null IsDeliveryChallan flag that defaults to
 * false, a nullable integer ChallanReason and a nullable VehicleNumber of up to 32 characters.
 * Down drops them in the reverse of the order Up adds them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260822120000_AddDeliveryChallan")]
    public class AddDeliveryChallan : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.AddColumn<bool>("IsDeliveryChallan", "SalesOrders", "INTEGER", defaultValue: false); migrationBuilder.AddColumn<int>("ChallanReason", "SalesOrders", "INTEGER", nullable: true); migrationBuilder.AddColumn<string>("VehicleNumber", "SalesOrders", "TEXT", maxLength: 32, nullable: true); } protected override void Down(MigrationBuilder migrationBuilder) { migrationBuilder.DropColumn("VehicleNumber", "SalesOrders"); migrationBuilder.DropColumn("ChallanReason", "SalesOrders"); migrationBuilder.DropColumn("IsDeliveryChallan", "SalesOrders"); } }
}
