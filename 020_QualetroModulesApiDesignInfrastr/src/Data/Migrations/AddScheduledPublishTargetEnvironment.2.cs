/*
 * Makes the TargetEnvironmentId column of the api.ScheduledPublishes table accept nulls while
 * keeping its char(26) type, so a scheduled publish row can be stored without a target
 * environment.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260715055721_AddScheduledPublishTargetEnvironment")]
    public partial class AddScheduledPublishTargetEnvironment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old type matches the new one, so the only change applied is dropping the
            // column's NOT NULL constraint.
            migrationBuilder.AlterColumn<string>(
                name: "TargetEnvironmentId",
                schema: "api",
                table: "ScheduledPublishes",
                type: "char(26)",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "char(26)");
        }
    }
}
