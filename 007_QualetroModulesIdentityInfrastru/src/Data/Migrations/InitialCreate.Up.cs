/*
 * Creates the identity.ScimGroupMembers join table, which links SCIM groups to organization
 * members by pairing their Guid ids.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.Identity.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The referenced ScimGroups and OrganizationMembers tables must already exist in the
            // identity schema, or creating the foreign keys fails.
            migrationBuilder.CreateTable(
                name: "ScimGroupMembers",
                schema: "identity",
                columns: table => new
                {
                    ScimGroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    OrganizationMemberId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes each group–member pair unique, so adding the same
                    // member to a group twice is rejected.
                    table.PrimaryKey("PK_ScimGroupMembers", x => new { x.ScimGroupId, x.OrganizationMemberId });
                    // With NoAction, deleting an organization member that still has membership
                    // rows is refused until those rows are removed.
                    table.ForeignKey(
                        name: "FK_ScimGroupMembers_OrganizationMembers_OrganizationMemberId",
                        column: x => x.OrganizationMemberId,
                        principalSchema: "identity",
                        principalTable: "OrganizationMembers",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.NoAction);
                    // Cascade deletes a group's membership rows together with the group, so no
                    // orphaned rows are left.
                    table.ForeignKey(
                        name: "FK_ScimGroupMembers_ScimGroups_ScimGroupId",
                        column: x => x.ScimGroupId,
                        principalSchema: "identity",
                        principalTable: "ScimGroups",
                        principalColumn: "Id",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                });
        }
    }
}
