/*
 * Adds three nullable columns to Users that record the cloud account, the firm and an origin
 * string owning each user, and Down drops the same three. Nothing is backfilled, so every existing
 * user starts with all three values NULL.
 */
#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite;

/// <summary>
/// Bind each user to the cloud account/firm that owns them.
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BillingDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261028000100_AddCloudOwnerBinding")]
public class AddCloudOwnerBinding : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Guid values are stored as TEXT in SQLite, so comparisons on this column are string
        // comparisons.
        migrationBuilder.AddColumn<Guid>(
            name: "CloudOwnerAccountId",
            table: "Users",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CloudOwnerFirmId",
            table: "Users",
            type: "TEXT",
            nullable: true);

        // SQLite does not enforce the 300 limit on a TEXT column; the length is model metadata for
        // EF Core.
        migrationBuilder.AddColumn<string>(
            name: "CloudOwnerOrigin",
            table: "Users",
            type: "TEXT",
            maxLength: 300,
            nullable: true);
    }

    /// <summary>
    /// Dropping these columns discards any owner binding already stored for users.
    /// </summary>
    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "CloudOwnerAccountId", table: "Users");
        migrationBuilder.DropColumn(name: "CloudOwnerFirmId", table: "Users");
        migrationBuilder.DropColumn(name: "CloudOwnerOrigin", table: "Users");
    }
}
