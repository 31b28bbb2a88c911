using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace Qualetro.Modules.Documentation.Infrastructure.Data.Migrations;

/// <inheritdoc />
public partial class InitialCreate : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down removes every table in the documentation schema, including the feedback and
        // statistics tables, so running it loses their data for good. Tables dropped from here up
        // to PortalSearchQueries go before the four below.
        migrationBuilder.DropTable(
            name: "ApiSpecSnapshots",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "DocHomepages",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "DocSnippets",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "DocTreeItems",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "OrgDocTemplates",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "PageFeedbacks",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "PortalBuilds",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "PortalDailyVisitors",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "PortalDeployments",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "PortalPageViews",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "PortalSearchQueries",
            schema: "documentation");

        // These four tables are dropped last and in this order, with Documentations at the very
        // end. Moving one of them earlier could make the drop fail if tables still in place hold
        // foreign keys to it.
        migrationBuilder.DropTable(
            name: "DocFolders",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "DocPages",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "DocVersions",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "Documentations",
            schema: "documentation");
    }
}
