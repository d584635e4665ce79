/*
 * Adds sync tracking to item categories: three non-null columns, a random identifier for each row
 * written by SQL, then two indexes. Down removes all of it. The steps must run in this order,
 * because the unique index can only be built once every existing row holds a distinct identifier.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260925160000_AddItemCategorySyncIdentity")]
    public class AddItemCategorySyncIdentity : Migration
    {
        /// <summary>
        /// SQLite expression that yields upper-case text, as the provider binds Guid values, shaped
        /// as a version-4 UUID: 8-4-4-4-12 hex digits, a fixed '4' version digit, and a variant
        /// digit taken from '89ab'.
        /// </summary>
        const string NewGuid = "upper(\r\n    hex(randomblob(4)) || '-' ||\r\n    hex(randomblob(2)) || '-4' ||\r\n    substr(hex(randomblob(2)), 2) || '-' ||\r\n    substr('89ab', abs(random()) % 4 + 1, 1) ||\r\n    substr(hex(randomblob(2)), 2) || '-' ||\r\n    hex(randomblob(6))\r\n)";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing row first gets the same default value, so the UPDATE below must
            // replace it before the unique index is created.
            migrationBuilder.AddColumn<Guid>("SyncId", "ItemCategories", "TEXT", nullable: false, defaultValue: Guid.Empty);
            migrationBuilder.AddColumn<long>("SyncChangeSequence", "ItemCategories", "INTEGER", nullable: false, defaultValue: 1L);
            migrationBuilder.AddColumn<long>("SyncRevision", "ItemCategories", "INTEGER", nullable: false, defaultValue: 1L);

            // The expression is evaluated once per row, so each category gets its own value. For
            // example, if abs(random()) is 7, then 7 % 4 + 1 = 4, which picks 'b'.
            migrationBuilder.Sql("UPDATE \"ItemCategories\" SET \"SyncId\" = upper(\r\n    hex(randomblob(4)) || '-' ||\r\n    hex(randomblob(2)) || '-4' ||\r\n    substr(hex(randomblob(2)), 2) || '-' ||\r\n    substr('89ab', abs(random()) % 4 + 1, 1) ||\r\n    substr(hex(randomblob(2)), 2) || '-' ||\r\n    hex(randomblob(6))\r\n);", suppressTransaction: false);
            migrationBuilder.CreateIndex("IX_ItemCategories_SyncId", "ItemCategories", "SyncId", unique: true);
            // This index is not unique, because all existing rows start at sequence 1.
            migrationBuilder.CreateIndex("IX_ItemCategories_SyncChangeSequence", "ItemCategories", "SyncChangeSequence");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are dropped before their columns, since SQLite will not drop an indexed
            // column.
            migrationBuilder.DropIndex("IX_ItemCategories_SyncId", "ItemCategories");
            migrationBuilder.DropIndex("IX_ItemCategories_SyncChangeSequence", "ItemCategories");
            migrationBuilder.DropColumn("SyncId", "ItemCategories");
            migrationBuilder.DropColumn("SyncChangeSequence", "ItemCategories");
            migrationBuilder.DropColumn("SyncRevision", "ItemCategories");
        }
    }
}
