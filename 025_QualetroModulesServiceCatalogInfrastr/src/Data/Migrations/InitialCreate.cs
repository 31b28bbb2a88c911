using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Shared.Data;

#nullable disable

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Migrations
{
    /// <summary>The service catalog's tables in the <c>servicecatalog</c> schema (SQL Server).</summary>
    [DbContext(typeof(ServiceCatalogDbContext))]
    [Migration("20261213000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        private static readonly string[] Tables =
        [
            "ExternalServices", "SpecDependencies", "SpecDependencyEndpoints", "DependencyDiscoveryRuns",
            "HealthAnalyses", "ArchitectureFindings", "ServiceScorecards",
        ];

        protected override void Up(MigrationBuilder migrationBuilder) =>
            ModelMigrationOperations.CreateTables(new ServiceCatalogDbContextFactory(), migrationBuilder, Tables);

        /// <summary>Drops the tables, those holding foreign keys before the ones they point to.</summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var table in Tables.Reverse())
                migrationBuilder.DropTable(name: table, schema: ServiceCatalogDbContext.SchemaName);
        }
    }
}
