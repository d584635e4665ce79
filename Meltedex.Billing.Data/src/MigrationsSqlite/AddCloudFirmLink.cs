/*
 * Creates the CloudFirmLinks table, which holds the local installation's link to a cloud firm
 * along with its audit fields. The table is kept to a single row because SingletonKey defaults to
 * 1 and carries a unique index. Up builds the table and then its two unique indexes. Down removes
 * the table entirely.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <summary>
    /// The migration ID sorts before 20260827140000_AddCloudFirmLinkState, and EF Core applies
    /// migrations in ID order, so this table exists before that migration alters it.
    /// </summary>
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260827090000_AddCloudFirmLink")]
    public class AddCloudFirmLink : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores Guid and DateTime values as TEXT here, and RowVersion as a BLOB of at
            // most 16 bytes; only LastContactServerUtc, RowVersion and the audit fields may be
            // null.
            migrationBuilder.CreateTable(
                name: "CloudFirmLinks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SingletonKey = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    CloudFirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CloudOrigin = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CloudDisplayName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    LinkedCompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    LinkedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LinkedByUsername = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    LastContactServerUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudFirmLinks", x => x.Id);
                });

            // A row inserted without an explicit SingletonKey gets 1, so a second such row breaks
            // this index and the insert fails, leaving at most one link.
            migrationBuilder.CreateIndex(
                name: "IX_CloudFirmLinks_SingletonKey",
                table: "CloudFirmLinks",
                column: "SingletonKey",
                unique: true);

            // The same cloud firm cannot appear in two rows, even if their SingletonKey values
            // differ.
            migrationBuilder.CreateIndex(
                name: "IX_CloudFirmLinks_CloudFirmId",
                table: "CloudFirmLinks",
                column: "CloudFirmId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table in SQLite also drops both of its indexes.
            migrationBuilder.DropTable(name: "CloudFirmLinks");
        }
    }
}
