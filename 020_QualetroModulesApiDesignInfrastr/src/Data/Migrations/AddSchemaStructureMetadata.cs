/*
 * Adds three structure-metadata columns to the apidesign Schemas table, plus a filtered index that
 * covers them; Down reverses both. The index includes the new columns, so Up creates it only after
 * adding them and Down drops it before removing them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260730085654_AddSchemaStructureMetadata")]
    public partial class AddSchemaStructureMetadata : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 0, since a non-nullable column cannot be added to a populated
            // table without a default. PropertyCount below follows the same rule.
            migrationBuilder.AddColumn<int>(
                name: "Kind",
                schema: "apidesign",
                table: "Schemas",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PropertyCount",
                schema: "apidesign",
                table: "Schemas",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing rows hold NULL until something writes a value of at most 80
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "StructureHash",
                schema: "apidesign",
                table: "Schemas",
                type: "nvarchar(80)",
                maxLength: 80,
                nullable: true);

            // Only rows with IsDeleted = 0 and BranchId NULL enter the index, so SQL Server uses
            // it only for queries whose predicates imply that filter. The included columns sit in
            // the index leaves, so those queries read them without a table lookup.
            migrationBuilder.CreateIndex(
                name: "IX_Schemas_ProjectOverview",
                schema: "apidesign",
                table: "Schemas",
                columns: new[] { "OrganizationId", "ApiSpecificationId", "SpecVersionId" },
                filter: "[IsDeleted] = 0 AND [BranchId] IS NULL")
                .Annotation("SqlServer:Include", new[] { "PublicId", "Name", "Description", "RefPath", "StructureHash", "PropertyCount", "Kind" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server refuses to drop a column that an index still includes, hence this step
            // comes first.
            migrationBuilder.DropIndex(
                name: "IX_Schemas_ProjectOverview",
                schema: "apidesign",
                table: "Schemas");

            // Dropping the columns discards their data; rerunning Up restores them only as 0 or
            // NULL.
            migrationBuilder.DropColumn(
                name: "Kind",
                schema: "apidesign",
                table: "Schemas");

            migrationBuilder.DropColumn(
                name: "PropertyCount",
                schema: "apidesign",
                table: "Schemas");

            migrationBuilder.DropColumn(
                name: "StructureHash",
                schema: "apidesign",
                table: "Schemas");
        }
    }
}
