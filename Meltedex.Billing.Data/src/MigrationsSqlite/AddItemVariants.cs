/*
 * Adds a nullable variant group id and a free-text attribute string to Items, plus a non-unique
 * index on the group id. Items sharing one group id form a family of siblings, and the index
 * serves lookups by that id. Down removes the index before the columns.
 */
#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite;

/// <summary>
/// Adds Item variant columns.
///
/// <para>The non-unique index on <c>VariantGroupId</c> speeds up the
/// "show all siblings" query.</para>
/// </summary>
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BillingDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261029000100_AddItemVariants")]
public class AddItemVariants : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing items start in no group. Items with NULL here are not grouped with
        // each other by an equality match.
        migrationBuilder.AddColumn<Guid>(
            name: "VariantGroupId",
            table: "Items",
            type: "TEXT",
            nullable: true);

        // Capped at 600 chars.
        migrationBuilder.AddColumn<string>(
            name: "VariantAttributes",
            table: "Items",
            type: "TEXT",
            maxLength: 600,
            nullable: true);

        // Non-unique because many items share one group id.
        migrationBuilder.CreateIndex(
            name: "IX_Items_VariantGroupId",
            table: "Items",
            column: "VariantGroupId");
    }

    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // The index depends on VariantGroupId, so it is dropped first. Dropping the column while
        // the index still exists would fail on SQLite.
        migrationBuilder.DropIndex(
            name: "IX_Items_VariantGroupId",
            table: "Items");

        migrationBuilder.DropColumn(name: "VariantGroupId", table: "Items");
        migrationBuilder.DropColumn(name: "VariantAttributes", table: "Items");
    }
}
