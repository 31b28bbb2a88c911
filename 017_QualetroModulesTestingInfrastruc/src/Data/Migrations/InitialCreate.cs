/*
 * Reverts the module's initial database schema by dropping 25 tables from the "testing" schema,
 * one DropTable call each, in the written order. EF Core runs Down when this migration is rolled
 * back, so every row in these tables is lost.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.Testing.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Only tables are removed. The "testing" schema itself stays in place, because no
        /// DropSchema call follows the drops.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order matters here. If a table holds a foreign key to one dropped further down, the
            // database refuses to drop the referenced table first. Any new table should be placed
            // before the tables it points to.
            migrationBuilder.DropTable(
                name: "Assertions",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "EnvironmentAuthConfigs",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "Fixtures",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "FixtureVersions",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "OAuth2Tokens",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "ProjectFixtureImports",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "RequestHeaders",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "ResponseExtractions",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "ScenarioStepResults",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "ScriptSnippets",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "SharedReports",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestDataSets",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestResults",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestSchedules",
                schema: "testing");

            // RequestConfigs comes after RequestHeaders and ResponseExtractions. Keep that order
            // if those tables refer to it.
            migrationBuilder.DropTable(
                name: "RequestConfigs",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "ScenarioSteps",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestScenarioRuns",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestRuns",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestCases",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestScenarios",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestSuites",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "ScenarioFolders",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "Snapshots",
                schema: "testing");

            migrationBuilder.DropTable(
                name: "TestSuiteFolders",
                schema: "testing");

            // Seeds is dropped last, so any table that refers to it must already be gone by this
            // point.
            migrationBuilder.DropTable(
                name: "Seeds",
                schema: "testing");
        }
    }
}
