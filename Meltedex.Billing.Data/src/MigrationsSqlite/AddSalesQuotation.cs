/*
 * Adds three columns to SalesOrders so a row can be flagged as a quotation, given an optional
 * ValidUntil date and an optional QuotedAs text, and Down removes the same three columns. Existing
 * rows get IsQuotation false and null in the other two.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260819090000_AddSalesQuotation")]
    public class AddSalesQuotation : Migration { protected override void Up(MigrationBuilder migrationBuilder) { migrationBuilder.AddColumn<bool>("IsQuotation", "SalesOrders", "INTEGER", defaultValue: false); migrationBuilder.AddColumn<DateTime>("ValidUntil", "SalesOrders", "TEXT", nullable: true); migrationBuilder.AddColumn<string>("QuotedAs", "SalesOrders", "TEXT", nullable: true); } protected override void Down(MigrationBuilder migrationBuilder) { migrationBuilder.DropColumn("IsQuotation","SalesOrders"); migrationBuilder.DropColumn("ValidUntil","SalesOrders"); migrationBuilder.DropColumn("QuotedAs","SalesOrders"); } }
}
