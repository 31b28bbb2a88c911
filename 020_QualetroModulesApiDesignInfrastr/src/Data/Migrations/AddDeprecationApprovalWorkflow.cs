/*
 * Reshapes the DeprecationPlans table for an approve/reject step and changes which rows its
 * EntityType/EntityId uniqueness rule covers. Up drops the filtered unique index, adds five
 * nullable columns for who approved or rejected a plan, when, and why, then rebuilds the index.
 * Down undoes each step and restores the earlier filter.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260710101322_AddDeprecationApprovalWorkflow")]
    public partial class AddDeprecationApprovalWorkflow : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index name is reused with a new filter, so the old index must be dropped before
            // CreateIndex at the end of Up can succeed.
            migrationBuilder.DropIndex(
                name: "IX_DeprecationPlans_EntityType_EntityId",
                table: "DeprecationPlans",
                schema: "apidesign");

            // Each of the new columns is nullable, so existing plan rows take NULL and need no
            // default value.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ApprovedAt",
                schema: "apidesign",
                table: "DeprecationPlans",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ApprovedByUserId",
                schema: "apidesign",
                table: "DeprecationPlans",
                type: "bigint",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "RejectedAt",
                schema: "apidesign",
                table: "DeprecationPlans",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "RejectedByUserId",
                schema: "apidesign",
                table: "DeprecationPlans",
                type: "bigint",
                nullable: true);

            // The 2000 in the column type matches maxLength, so the model and the database agree
            // on the limit.
            migrationBuilder.AddColumn<string>(
                name: "RejectionComment",
                schema: "apidesign",
                table: "DeprecationPlans",
                type: "nvarchar(2000)",
                maxLength: 2000,
                nullable: true);

            // Only rows whose Phase is not 3, 4 or 6 count toward uniqueness. For example, one
            // plan in Phase 1 and another in Phase 6 may share an EntityType/EntityId pair, but
            // two plans in Phase 1 may not.
            migrationBuilder.CreateIndex(
                name: "IX_DeprecationPlans_EntityType_EntityId",
                schema: "apidesign",
                table: "DeprecationPlans",
                columns: new[] { "EntityType", "EntityId" },
                unique: true,
                filter: "[Phase] <> 4 AND [Phase] <> 3 AND [Phase] <> 6");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first and rebuilt last, mirroring the order in Up.
            migrationBuilder.DropIndex(
                name: "IX_DeprecationPlans_EntityType_EntityId",
                schema: "apidesign",
                table: "DeprecationPlans");

            // Dropping these columns discards any approval or rejection data already stored in
            // them.
            migrationBuilder.DropColumn(
                name: "ApprovedAt",
                schema: "apidesign",
                table: "DeprecationPlans");

            migrationBuilder.DropColumn(
                name: "ApprovedByUserId",
                schema: "apidesign",
                table: "DeprecationPlans");

            migrationBuilder.DropColumn(
                name: "RejectedAt",
                schema: "apidesign",
                table: "DeprecationPlans");

            migrationBuilder.DropColumn(
                name: "RejectedByUserId",
                schema: "apidesign",
                table: "DeprecationPlans");

            migrationBuilder.DropColumn(
                name: "RejectionComment",
                schema: "apidesign",
                table: "DeprecationPlans");

            // Phase 6 rows count toward uniqueness again. If one shares its EntityType/EntityId
            // pair with another row that is also outside Phases 3 and 4, creating the index fails.
            migrationBuilder.CreateIndex(
                name: "IX_DeprecationPlans_EntityType_EntityId",
                schema: "apidesign",
                table: "DeprecationPlans",
                columns: new[] { "EntityType", "EntityId" },
                unique: true,
                filter: "[Phase] <> 4 AND [Phase] <> 3");
        }
    }
}
