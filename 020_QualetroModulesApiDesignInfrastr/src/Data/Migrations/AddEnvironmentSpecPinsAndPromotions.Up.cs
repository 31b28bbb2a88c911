using Qualetro.Shared.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260714171915_AddEnvironmentSpecPinsAndPromotions")]
    public partial class AddEnvironmentSpecPinsAndPromotions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Down drops both tables, so Up creates both.
            ModelMigrationOperations.CreateTables(new ApiDesignDbContextFactory(), migrationBuilder, "EnvironmentSpecPins", "SpecPromotions");
        }
    }
}
