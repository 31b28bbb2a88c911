/*
 * Reverts the schema by dropping nine tables from the "mock" schema, one DropTable call each, in a
 * fixed sequence that ends with MockServers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order matters wherever foreign keys exist, because a table cannot be dropped while
            // another still references it, so referencing tables must stay ahead of the tables
            // they point to.
            migrationBuilder.DropTable(
                name: "MockRequestLogs",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "OrgBuiltInRuleOverrides",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "OrgSmartMockMatchingRules",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "SmartMockMatchingRules",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "UsageCounters",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "UsageRecords",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "MockRules",
                schema: "mock");

            migrationBuilder.DropTable(
                name: "OrgMockServerDefaults",
                schema: "mock");

            // Dropping removes the rows with the table, and running Up again recreates it empty.
            migrationBuilder.DropTable(
                name: "MockServers",
                schema: "mock");
        }
    }
}
