/*
 * Adds four columns in one migration: nullable TEXT columns on Companies, SalesInvoices and
 * CloudCutoverDocumentRows, and a required boolean switch on CloudFirmLinks; Down drops them in
 * the reverse order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite;

[DbContext(typeof(BillingDbContext))]
[Migration("20261113000100_AddPaymentAccounts")]
public sealed class AddPaymentAccounts : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so existing rows hold null after the upgrade and need no
        // backfill; the same holds for the two columns below.
        migrationBuilder.AddColumn<string>(
            name: "PaymentAccountsJson",
            table: "Companies",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PaymentAccountJson",
            table: "SalesInvoices",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PaymentAccountJson",
            table: "CloudCutoverDocumentRows",
            type: "TEXT",
            nullable: true);

        // Being non-nullable, the column needs a default: existing CloudFirmLinks rows get false,
        // stored as 0 in the INTEGER column.
        migrationBuilder.AddColumn<bool>(
            name: "BillAccountChoiceEnabled",
            table: "CloudFirmLinks",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a column discards any values already stored in it.
        migrationBuilder.DropColumn(name: "BillAccountChoiceEnabled", table: "CloudFirmLinks");
        migrationBuilder.DropColumn(name: "PaymentAccountJson", table: "CloudCutoverDocumentRows");
        migrationBuilder.DropColumn(name: "PaymentAccountJson", table: "SalesInvoices");
        migrationBuilder.DropColumn(name: "PaymentAccountsJson", table: "Companies");
    }
}
