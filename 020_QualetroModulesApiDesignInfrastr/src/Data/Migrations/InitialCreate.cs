/*
 * Reverses this Entity Framework Core migration by dropping each table it lists from the apidesign
 * schema, with one DropTable operation per table. EF Core calls Down when the database is migrated
 * back past this migration. The builder turns the recorded operations into SQL that runs in the
 * order the operations were added. Every call names the schema with the table, so the drop goes to
 * apidesign and not to the connection's default schema. The schema itself is left in place, and no
 * data is saved first, so every row in these tables is lost.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Position in this list matters because the operations run in sequence. A database
            // normally refuses to drop a table while another existing table still holds a foreign
            // key to it. When editing this method, keep each table that points at another above
            // the table it points at.
            migrationBuilder.DropTable(
                name: "ApiDesignAuditEntries",
                schema: "apidesign");

            // The generated drop has no existence check. Down therefore assumes the database still
            // has each table this migration created, and a table missing at this point makes the
            // rollback fail here.
            migrationBuilder.DropTable(
                name: "DeprecationNotifications",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "DeprecationUsageEntries",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "DeprecationUsageLogs",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "EndpointParameters",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "EndpointRequestBodies",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "EndpointSecuritySchemes",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "EndpointTags",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "GovernanceAlerts",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "GovernanceSnapshots",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "HeaderPolicyHeaders",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "HeaderPolicyScopes",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "MergePolicies",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "MergeRequestComments",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "MergeRequestReviewers",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "MergeResolutions",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "OrgCustomStyleGuideRules",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "OrgDeprecationPolicies",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "OrgGovernanceConfigs",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "OrgStyleGuideRuleOverrides",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ProjectStyleGuideRuleOverrides",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ResponseHeaderExclusions",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ResponseHeaders",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ScheduledPublishes",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SharedComponentUsages",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SpecBranchSnapshots",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SpecificationTranslations",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SpecVersionPublishEvents",
                schema: "apidesign");

            // The earlier entries remove tables that may reference the tables from here on.
            // Placing these later means those references are already gone when these drops run.
            migrationBuilder.DropTable(
                name: "DeprecationPlans",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ParameterComponents",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "RequestBodyComponents",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SecuritySchemeComponents",
                schema: "apidesign");

            // HeaderPolicies comes after HeaderPolicyHeaders and HeaderPolicyScopes. If either of
            // those holds a key to it, that row must already be gone for this drop to succeed.
            migrationBuilder.DropTable(
                name: "HeaderPolicies",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "MergeRequests",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "OrgStyleGuideConfigs",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ProjectStyleGuideConfigs",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "EndpointResponses",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "HeaderComponents",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SharedResponses",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SharedSchemas",
                schema: "apidesign");

            // Endpoints follows the parameter, request body, security scheme, tag and response
            // tables dropped above. Those tables may reference it, so moving this line higher
            // could break the rollback.
            migrationBuilder.DropTable(
                name: "Endpoints",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ResponseComponents",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "ComponentLibraries",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "Folders",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "Schemas",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SpecBranches",
                schema: "apidesign");

            migrationBuilder.DropTable(
                name: "SpecVersions",
                schema: "apidesign");

            // ApiSpecifications is dropped last, after every other table in the schema that this
            // method removes. Any table added to the model that references it needs its DropTable
            // placed above this line.
            migrationBuilder.DropTable(
                name: "ApiSpecifications",
                schema: "apidesign");
        }
    }
}
