/*
 * Reverts a schema migration by dropping the EnvironmentSpecPins and SpecPromotions tables from
 * the apidesign schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddEnvironmentSpecPinsAndPromotions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DropTable removes the table along with all its rows, so rolling back discards any
            // stored pins and promotions.
            migrationBuilder.DropTable(
                name: "EnvironmentSpecPins",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SpecPromotions",
                schema: "apidesign");
        }
    }
}
