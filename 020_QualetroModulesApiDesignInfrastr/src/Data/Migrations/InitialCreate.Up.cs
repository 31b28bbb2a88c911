using Qualetro.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the tables that Down drops, from the current model; the differ orders them by
            // their foreign keys.
            ModelMigrationOperations.CreateTables(
                new ApiDesignDbContextFactory(),
                migrationBuilder,
                "ApiSpecifications",
                "SpecVersions",
                "SpecBranches",
                "Schemas",
                "Folders",
                "ComponentLibraries",
                "ResponseComponents",
                "Endpoints",
                "SharedSchemas",
                "SharedResponses",
                "HeaderComponents",
                "EndpointResponses",
                "ProjectStyleGuideConfigs",
                "OrgStyleGuideConfigs",
                "MergeRequests",
                "HeaderPolicies",
                "SecuritySchemeComponents",
                "RequestBodyComponents",
                "ParameterComponents",
                "DeprecationPlans",
                "SpecVersionPublishEvents",
                "SpecificationTranslations",
                "SpecBranchSnapshots",
                "SharedComponentUsages",
                "ScheduledPublishes",
                "ResponseHeaders",
                "ResponseHeaderExclusions",
                "ProjectStyleGuideRuleOverrides",
                "OrgStyleGuideRuleOverrides",
                "OrgGovernanceConfigs",
                "OrgDeprecationPolicies",
                "OrgCustomStyleGuideRules",
                "MergeResolutions",
                "MergeRequestReviewers",
                "MergeRequestComments",
                "MergePolicies",
                "HeaderPolicyScopes",
                "HeaderPolicyHeaders",
                "GovernanceSnapshots",
                "GovernanceAlerts",
                "EndpointTags",
                "EndpointSecuritySchemes",
                "EndpointRequestBodies",
                "EndpointParameters",
                "DeprecationUsageLogs",
                "DeprecationUsageEntries",
                "DeprecationNotifications",
                "ApiDesignAuditEntries");
        }
    }
}
