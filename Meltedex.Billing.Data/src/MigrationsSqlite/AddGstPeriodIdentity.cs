/*
 * Adds a Gstin column to CompanyGstSchemePeriods. Each period is backfilled from its own company
 * through a correlated subquery on CompanyId. Periods whose GstScheme is 2 get ''.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20261029000300_AddGstPeriodIdentity")]
    public sealed class AddGstPeriodIdentity : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Gstin",
                table: "CompanyGstSchemePeriods",
                type: "TEXT",
                maxLength: 15,
                nullable: true);

            // A period whose CompanyId matches no company gets NULL, because COALESCE sits inside
            // the empty subquery. A matched company with a NULL Gstin yields ''.
            migrationBuilder.Sql(
                @"UPDATE CompanyGstSchemePeriods
                  SET Gstin = CASE WHEN GstScheme = 2 THEN ''
                      ELSE (SELECT COALESCE(Gstin, '') FROM Companies WHERE Companies.Id = CompanyGstSchemePeriods.CompanyId)
                  END;");
        }

        /// <summary>
        /// Down discards the stored GSTINs along with the column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Gstin", table: "CompanyGstSchemePeriods");
        }
    }
}
