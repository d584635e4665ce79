/*
 * Adds a nullable INTEGER LedgerId column to InvoicePaymentParts, and Down removes it. No foreign
 * key or index is created here, so existing payment parts start with null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite;

[DbContext(typeof(BillingDbContext))]
[Migration("20261120000100_AddInvoicePaymentLedger")]
public sealed class AddInvoicePaymentLedger : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>(
            name: "LedgerId",
            table: "InvoicePaymentParts",
            type: "INTEGER",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back loses any LedgerId values already stored.
        migrationBuilder.DropColumn(
            name: "LedgerId",
            table: "InvoicePaymentParts");
    }
}
