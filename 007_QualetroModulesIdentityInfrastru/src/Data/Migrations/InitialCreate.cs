/*
 * Removes every table this migration owns from the "identity" schema when Entity Framework Core
 * rolls it back, issuing one DropTable call for each of twenty-two tables in a fixed sequence.
 * Down takes no data with it, so rolling back deletes all rows in those tables.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Qualetro.Modules.Identity.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The first fifteen drops are tables whose names build on the seven dropped at the
            // end, such as ScimGroupMembers before ScimGroups. A database rejects dropping a table
            // that a foreign key still points at, so when adding or reordering drops, keep any
            // referencing table ahead of the table it references.
            migrationBuilder.DropTable(
                name: "ApiKeyScopes",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "EmailVerificationTokens",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "OrganizationDocs",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "OrganizationInvites",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "RegionRedirectLogs",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "ScimBearerTokens",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "ScimGroupMembers",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "ScimGroupRoleMappings",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "SecurityAuditLogs",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "SsoConnections",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "SsoMigrationStates",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "TeamMembers",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "TeamProjects",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "UserDashboardPreferences",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "VerifiedDomains",
                schema: "identity");

            // ApiKeys goes only after ApiKeyScopes, and ScimGroups only after ScimGroupMembers and
            // ScimGroupRoleMappings.
            migrationBuilder.DropTable(
                name: "ApiKeys",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "OrganizationMembers",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "ScimGroups",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "Teams",
                schema: "identity");

            migrationBuilder.DropTable(
                name: "CustomRoles",
                schema: "identity");

            // Users follows every table with a user-related name dropped above, such as
            // UserDashboardPreferences, EmailVerificationTokens and OrganizationMembers.
            migrationBuilder.DropTable(
                name: "Users",
                schema: "identity");

            // Organizations is dropped last, after every organization-named table.
            migrationBuilder.DropTable(
                name: "Organizations",
                schema: "identity");
        }
    }
}
