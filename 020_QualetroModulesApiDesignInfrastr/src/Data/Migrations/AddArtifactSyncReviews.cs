/*
 * Rolls back an Entity Framework Core migration by dropping the ArtifactSyncReviews table from the
 * apidesign schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations;

public partial class AddArtifactSyncReviews : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also deletes every row stored in it.
        migrationBuilder.DropTable(
            name: "ArtifactSyncReviews",
            schema: "apidesign");
    }
}
