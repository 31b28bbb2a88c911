/*
 * Defines the permission identifiers as "module:action" string constants and exposes them in two
 * collections built from those constants: All, a set for asking whether a string is a known
 * permission, and Registry, which pairs each identifier with a module label and a human-readable
 * description. All and Registry list the same 43 identifiers in the same order. Nothing links the
 * three, so a new permission needs its constant, an entry in All and a PermissionInfo in Registry.
 */
namespace Qualetro.Shared.Authorization;

/// <summary>
/// Canonical permission identifiers plus the permission registry carved out of Qualetro.Application
/// (plan-deep-carve/03 - Shared owns the permission/entitlement contract). Format: "module:action".
/// </summary>
public static class Permissions
{
    // === Project Permissions ===
    public const string ProjectsRead = "projects:read";
    /// <summary>
    /// Const values are compiled into every referencing assembly, so changing a string means
    /// rebuilding those assemblies, and a caller holding the old string no longer matches it.
    /// </summary>
    public const string ProjectsWrite = "projects:write";
    /// <summary>
    /// Deleting a project is its own permission, separate from write, so edit rights never imply
    /// removal.
    /// </summary>
    public const string ProjectsDelete = "projects:delete";
    /// <summary>
    /// Covers project team assignments, not organization membership, which is OrgManageMembers.
    /// </summary>
    public const string ProjectsManageMembers = "projects:manage-members";

    // === API Spec Permissions ===
    public const string SpecsRead = "specs:read";
    /// <summary>
    /// Creating and editing specs; publishing and deleting are split out below.
    /// </summary>
    public const string SpecsWrite = "specs:write";
    /// <summary>
    /// Publishing versions is separate from editing, so an editor can change a spec without
    /// releasing it.
    /// </summary>
    public const string SpecsPublish = "specs:publish";
    public const string SpecsDelete = "specs:delete";
    /// <summary>
    /// Branch covers creating and closing branches; merging them needs SpecsMerge.
    /// </summary>
    public const string SpecsBranch = "specs:branch";
    /// <summary>
    /// Merge applies to both branches and merge requests.
    /// </summary>
    public const string SpecsMerge = "specs:merge";
    /// <summary>
    /// Reviewing merge requests is split from merging, so a reviewer need not be able to merge.
    /// </summary>
    public const string SpecsReview = "specs:review";

    // === Testing Permissions ===
    public const string TestsRead = "tests:read";
    /// <summary>
    /// Creating and editing suites; running them needs TestsExecute.
    /// </summary>
    public const string TestsWrite = "tests:write";
    /// <summary>
    /// Starting test runs is split from editing suites.
    /// </summary>
    public const string TestsExecute = "tests:execute";

    // === Security Permissions ===
    public const string SecurityRead = "security:read";
    /// <summary>
    /// Covers scan profiles, personas and finding status, not starting scans.
    /// </summary>
    public const string SecurityWrite = "security:write";
    /// <summary>
    /// Starting and cancelling scan runs both fall under this one permission.
    /// </summary>
    public const string SecurityExecute = "security:execute";

    // === Mock Server Permissions ===
    public const string MockServerRead = "mock-server:read";
    /// <summary>
    /// The only write-side mock server permission; there is no separate write or delete.
    /// </summary>
    public const string MockServerManage = "mock-server:manage";

    // === Monitoring Permissions ===
    public const string MonitoringRead = "monitoring:read";
    /// <summary>
    /// Covers creating, editing and deleting monitors; there is no separate delete permission.
    /// </summary>
    public const string MonitoringWrite = "monitoring:write";

    // === Gateway Permissions ===
    public const string GatewayRead = "gateway:read";
    /// <summary>
    /// Managing gateway connections, including deleting them.
    /// </summary>
    public const string GatewayWrite = "gateway:write";
    /// <summary>
    /// Deployments and rollbacks share this permission, apart from editing connections.
    /// </summary>
    public const string GatewayDeploy = "gateway:deploy";

    // === Service Catalog Permissions ===
    public const string CatalogRead = "catalog:read";
    /// <summary>
    /// Besides editing dependencies and external services, this also lets a caller trigger
    /// analysis.
    /// </summary>
    public const string CatalogWrite = "catalog:write";

    // === Documentation Permissions ===
    public const string DocsRead = "docs:read";
    /// <summary>
    /// Pages, folders and snippets are all covered by this one permission.
    /// </summary>
    public const string DocsWrite = "docs:write";
    /// <summary>
    /// Covers creating, approving and publishing documentation versions.
    /// </summary>
    public const string DocsPublish = "docs:publish";
    /// <summary>
    /// Public portal settings, theming and builds are separate from editing page content.
    /// </summary>
    public const string DocsManagePortal = "docs:manage-portal";

    // === Notification Channel Permissions ===
    public const string NotificationsRead = "notifications:read";
    /// <summary>
    /// Covers organization webhooks, from creating them to deleting them.
    /// </summary>
    public const string NotificationsManage = "notifications:manage";

    // === AI Assist Permissions ===
    public const string AiUse = "ai:use";
    /// <summary>
    /// Provider setup, bring-your-own keys and feature toggles; using AI only needs AiUse.
    /// </summary>
    public const string AiManage = "ai:manage";

    // === Billing Permissions ===
    public const string BillingRead = "billing:read";
    /// <summary>
    /// A distinct string from OrgManageBilling below, so holding one never matches a check for the
    /// other.
    /// </summary>
    public const string BillingManage = "billing:manage";

    // === Organization Permissions ===
    public const string OrgManageMembers = "org:manage-members";
    /// <summary>
    /// Teams and team assignments, separate from OrgManageMembers, which covers members and
    /// invites.
    /// </summary>
    public const string OrgManageTeams = "org:manage-teams";
    public const string OrgManageSettings = "org:manage-settings";
    /// <summary>
    /// Covers SSO, SCIM, API keys and domains together.
    /// </summary>
    public const string OrgManageSecurity = "org:manage-security";
    /// <summary>
    /// Governance, style guides, the shared library and organization defaults fall under this one
    /// permission.
    /// </summary>
    public const string OrgManageGovernance = "org:manage-governance";
    /// <summary>
    /// A different identifier from BillingManage despite the similar description.
    /// </summary>
    public const string OrgManageBilling = "org:manage-billing";
    /// <summary>
    /// Deleting the organization is its own permission, granted by none of the other org
    /// permissions.
    /// </summary>
    public const string OrgDelete = "org:delete";

    /// <summary>
    /// Built with the default string comparer, so lookups are ordinal and case-sensitive:
    /// "Projects:Read" is not found. A constant listed twice would collapse into one entry without
    /// error.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        ProjectsRead, ProjectsWrite, ProjectsDelete, ProjectsManageMembers,
        SpecsRead, SpecsWrite, SpecsPublish, SpecsDelete, SpecsBranch, SpecsMerge, SpecsReview,
        TestsRead, TestsWrite, TestsExecute,
        SecurityRead, SecurityWrite, SecurityExecute,
        MockServerRead, MockServerManage,
        MonitoringRead, MonitoringWrite,
        GatewayRead, GatewayWrite, GatewayDeploy,
        CatalogRead, CatalogWrite,
        DocsRead, DocsWrite, DocsPublish, DocsManagePortal,
        NotificationsRead, NotificationsManage,
        AiUse, AiManage,
        BillingRead, BillingManage,
        OrgManageMembers, OrgManageTeams, OrgManageSettings, OrgManageSecurity,
        OrgManageGovernance, OrgManageBilling, OrgDelete
    };

    /// <summary>A permission with its module label and human-readable description.</summary>
    public sealed record PermissionInfo(string Permission, string Module, string Description);

    /// <summary>Registry included in the organization bootstrap read-model (plan-optimization-bootstrap).</summary>
    public static readonly IReadOnlyList<PermissionInfo> Registry = new[]
    {
        new PermissionInfo(ProjectsRead, "Projects", "View projects and their settings"),
        new PermissionInfo(ProjectsWrite, "Projects", "Create and edit projects"),
        new PermissionInfo(ProjectsDelete, "Projects", "Delete projects"),
        new PermissionInfo(ProjectsManageMembers, "Projects", "Manage project team assignments"),

        new PermissionInfo(SpecsRead, "API Specs", "View API specifications"),
        new PermissionInfo(SpecsWrite, "API Specs", "Create and edit API specifications"),
        new PermissionInfo(SpecsPublish, "API Specs", "Publish API specification versions"),
        new PermissionInfo(SpecsDelete, "API Specs", "Delete API specifications"),
        new PermissionInfo(SpecsBranch, "API Specs", "Create and close specification branches"),
        new PermissionInfo(SpecsMerge, "API Specs", "Merge branches and merge requests"),
        new PermissionInfo(SpecsReview, "API Specs", "Review merge requests"),

        new PermissionInfo(TestsRead, "Testing", "View test suites and results"),
        new PermissionInfo(TestsWrite, "Testing", "Create and edit test suites"),
        new PermissionInfo(TestsExecute, "Testing", "Execute test runs"),

        new PermissionInfo(SecurityRead, "Security", "View security scans, findings, scores, and personas"),
        new PermissionInfo(SecurityWrite, "Security", "Manage scan profiles, personas, and finding status"),
        new PermissionInfo(SecurityExecute, "Security", "Start and cancel security scan runs"),

        new PermissionInfo(MockServerRead, "Mock Server", "View mock server configuration"),
        new PermissionInfo(MockServerManage, "Mock Server", "Manage mock server rules and responses"),

        new PermissionInfo(MonitoringRead, "Monitoring", "View monitors and uptime data"),
        new PermissionInfo(MonitoringWrite, "Monitoring", "Create, edit, and delete monitors"),

        new PermissionInfo(GatewayRead, "Gateway", "View gateway connections and deployment history"),
        new PermissionInfo(GatewayWrite, "Gateway", "Create, edit, and delete gateway connections"),
        new PermissionInfo(GatewayDeploy, "Gateway", "Execute deployments and rollbacks"),

        new PermissionInfo(CatalogRead, "Service Catalog", "View the service catalog, dependencies, and scorecards"),
        new PermissionInfo(CatalogWrite, "Service Catalog", "Manage dependencies, external services, and trigger analysis"),

        new PermissionInfo(DocsRead, "Documentation", "View documentation pages, snippets, and content"),
        new PermissionInfo(DocsWrite, "Documentation", "Create and edit documentation pages, folders, and snippets"),
        new PermissionInfo(DocsPublish, "Documentation", "Create, approve, and publish documentation versions"),
        new PermissionInfo(DocsManagePortal, "Documentation", "Manage public docs portal settings, theming, and builds"),

        new PermissionInfo(NotificationsRead, "Notifications", "View organization webhooks and delivery history"),
        new PermissionInfo(NotificationsManage, "Notifications", "Create, edit, and delete organization webhooks"),

        new PermissionInfo(AiUse, "AI Assist", "Use AI chat, suggestions, and content assistance"),
        new PermissionInfo(AiManage, "AI Assist", "Configure AI providers, BYOK keys, and feature toggles"),

        new PermissionInfo(BillingRead, "Billing", "View subscription and usage information"),
        new PermissionInfo(BillingManage, "Billing", "Manage subscription and payment methods"),

        new PermissionInfo(OrgManageMembers, "Organization", "Manage organization members and invites"),
        new PermissionInfo(OrgManageTeams, "Organization", "Manage teams and team assignments"),
        new PermissionInfo(OrgManageSettings, "Organization", "Manage general organization settings"),
        new PermissionInfo(OrgManageSecurity, "Organization", "Manage SSO, SCIM, API keys, and domains"),
        new PermissionInfo(OrgManageGovernance, "Organization", "Manage API governance, style guides, shared library, and org defaults"),
        new PermissionInfo(OrgManageBilling, "Organization", "Manage billing and subscription"),
        new PermissionInfo(OrgDelete, "Organization", "Delete the organization"),
    };
}
