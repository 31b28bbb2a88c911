using Qualetro.Shared.Data;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.Testing.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the tables that Down drops, from the current model; the differ orders them by
            // their foreign keys.
            ModelMigrationOperations.CreateTables(
                new TestingDbContextFactory(),
                migrationBuilder,
                "TestSuiteFolders",
                "TestSuites",
                "TestCases",
                "RequestConfigs",
                "RequestHeaders",
                "Assertions",
                "ResponseExtractions",
                "TestRuns",
                "TestResults",
                "TestSchedules",
                "TestDataSets",
                "ScenarioFolders",
                "TestScenarios",
                "ScenarioSteps",
                "TestScenarioRuns",
                "ScenarioStepResults",
                "SharedReports",
                "ScriptSnippets",
                "EnvironmentAuthConfigs",
                "OAuth2Tokens",
                "Fixtures",
                "FixtureVersions",
                "ProjectFixtureImports",
                "Seeds",
                "Snapshots");
        }
    }
}
