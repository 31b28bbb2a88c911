/*
 * Entity Framework Core migration that adds a nullable bigint TargetEnvironmentId column to
 * apidesign.ScheduledPublishes when applied and drops it when reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ApiDesignDbContext))]
[Migration("20260715055721_AddScheduledPublishTargetEnvironment")]
public partial class AddScheduledPublishTargetEnvironment : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so rows already in the table stay valid and get null rather than
        // needing a default value.
        migrationBuilder.AddColumn<long>(
            name: "TargetEnvironmentId",
            schema: "apidesign",
            table: "ScheduledPublishes",
            type: "bigint",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column discards every TargetEnvironmentId value stored since Up ran, so
        // reverting loses that data.
        migrationBuilder.DropColumn(
            name: "TargetEnvironmentId",
            schema: "apidesign",
            table: "ScheduledPublishes");
    }
}
