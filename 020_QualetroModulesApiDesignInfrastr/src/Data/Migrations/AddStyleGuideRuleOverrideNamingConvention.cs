using Qualetro.Shared.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260729122615_AddStyleGuideRuleOverrideNamingConvention")]
    public partial class AddStyleGuideRuleOverrideNamingConvention : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            ModelMigrationOperations.AddColumns(new ApiDesignDbContextFactory(), migrationBuilder, "OrgStyleGuideRuleOverrides", "NamingConvention");
            ModelMigrationOperations.AddColumns(new ApiDesignDbContextFactory(), migrationBuilder, "ProjectStyleGuideRuleOverrides", "NamingConvention");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "NamingConvention",
                schema: "apidesign",
                table: "OrgStyleGuideRuleOverrides");

            migrationBuilder.DropColumn(
                name: "NamingConvention",
                schema: "apidesign",
                table: "ProjectStyleGuideRuleOverrides");
        }
    }
}
