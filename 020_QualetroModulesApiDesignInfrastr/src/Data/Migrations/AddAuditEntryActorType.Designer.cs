using Qualetro.Shared.Data;
#pragma warning disable CA1506

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260711125726_AddAuditEntryActorType")]
    public partial class AddAuditEntryActorType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            ModelMigrationOperations.AddColumns(new ApiDesignDbContextFactory(), migrationBuilder, "ApiDesignAuditEntries", "ActorType");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ActorType",
                schema: "apidesign",
                table: "ApiDesignAuditEntries");
        }
    }
}
