/*
 * Adds a database index on the Timestamp column of the DeprecationUsageEntries table in the
 * apidesign schema, and removes it again on rollback. The attributes bind this migration to
 * ApiDesignDbContext, and Entity Framework runs Up when applying it and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApiDesignDbContext))]
[Migration("20260707124707_AddDeprecationUsageTimestampIndex")]
public partial class AddDeprecationUsageTimestampIndex : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // No unique flag is passed, so the index is non-unique and rows may share a Timestamp
        // value.
        migrationBuilder.CreateIndex(
            name: "IX_DeprecationUsageEntries_Timestamp",
            schema: "apidesign",
            table: "DeprecationUsageEntries",
            column: "Timestamp");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The name and schema must match those used in Up, or the drop would not target the index
        // Up created.
        migrationBuilder.DropIndex(
            name: "IX_DeprecationUsageEntries_Timestamp",
            schema: "apidesign",
            table: "DeprecationUsageEntries");
    }
}
