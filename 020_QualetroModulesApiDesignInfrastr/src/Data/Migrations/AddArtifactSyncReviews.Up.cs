using Qualetro.Shared.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260714183152_AddArtifactSyncReviews")]
    public partial class AddArtifactSyncReviews : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Builds the ArtifactSyncReviews table from the current model through the design-time
            // factory, not from columns fixed in this file.
            ModelMigrationOperations.CreateTables(new ApiDesignDbContextFactory(), migrationBuilder, "ArtifactSyncReviews");
        }
    }
}
