/*
 * Adds a nullable SchemaJson text column to the EndpointParameters table in the apidesign schema
 * when applied, and removes it again when rolled back. The attributes tie this migration to
 * ApiDesignDbContext so Entity Framework Core can order and track it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260801201632_AddEndpointParameterSchemaJson")]
    public partial class AddEndpointParameterSchemaJson : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows simply hold NULL and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "SchemaJson",
                schema: "apidesign",
                table: "EndpointParameters",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, so any JSON already stored in it is lost.
            migrationBuilder.DropColumn(
                name: "SchemaJson",
                schema: "apidesign",
                table: "EndpointParameters");
        }
    }
}
