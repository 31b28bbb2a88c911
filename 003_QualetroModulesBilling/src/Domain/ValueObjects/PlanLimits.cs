/*
 * Defines what each billing tier may use: numeric caps on resources and usage, on/off feature
 * flags, and retention periods. Four shared static instances give the values for Free, Starter,
 * Pro and Enterprise, and ForTier maps a PlanTier to one of them. The properties are init-only, so
 * the shared instances cannot change after creation, and a variant has to be built with a `with`
 * expression. A limit of int.MaxValue works as no practical cap, because any real count compares
 * below it.
 */
using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Domain.ValueObjects;

/// <summary>
/// Immutable value object holding all plan feature gates and limits for a given tier.
/// </summary>
public record PlanLimits
{
    // ── Core resource limits ───────────────────────────────────────────────────

    public int MaxProjects { get; init; }
    /// <summary>
    /// These caps apply inside one parent, so a check counts specs within a single project or
    /// endpoints within a single spec, not a workspace total. Free allows 3 specs per project and
    /// 20 endpoints per spec, and Starter allows 10 specs with no practical endpoint cap.
    /// </summary>
    public int MaxSpecsPerProject { get; init; }
    public int MaxEndpointsPerSpec { get; init; }
    public int MaxTestSuites { get; init; }
    /// <summary>
    /// Monthly figures carry no reset date here, so the window depends on whatever counts usage.
    /// Free permits 100 runs, Starter 2000, and Pro and Enterprise int.MaxValue.
    /// </summary>
    public int MaxTestRunsPerMonth { get; init; }
    public int MaxMonitors { get; init; }
    public int MaxGatewayConnections { get; init; }
    public int MaxUsers { get; init; }
    /// <summary>
    /// AI credits are finite in every tier, so credit checks never see int.MaxValue. They rise 20,
    /// 200, 1000 and 5000 from Free to Enterprise.
    /// </summary>
    public int MaxAiCreditsPerMonth { get; init; }

    // ── Platform expansion limits ──────────────────────────────────────────────

    public int MaxWebhooks { get; init; }
    public int MaxCustomDomains { get; init; }
    public int MaxCustomPages { get; init; }
    public int MaxTeams { get; init; }
    public int MaxScanProfiles { get; init; }
    /// <summary>
    /// Free allows 5 fixtures, Starter 25, Pro 100 and Enterprise int.MaxValue, and
    /// MaxDependenciesPerProject below follows the same steps.
    /// </summary>
    public int MaxFixturesPerOwner { get; init; }
    public int MaxDependenciesPerProject { get; init; }
    /// <summary>
    /// Chat, test-generation and test-case limits are 0 in Free, so a check of the form current
    /// &lt; limit refuses the first session or run there.
    /// </summary>
    public int MaxChatSessionsPerUser { get; init; }
    public int MaxChatMessagesPerDay { get; init; }
    public int MaxTestGenRunsPerDay { get; init; }
    /// <summary>
    /// Besides AI credits, this is the only count that Enterprise caps, at 100, which is twice
    /// Pro's 50.
    /// </summary>
    public int MaxTestCasesPerRun { get; init; }
    /// <summary>
    /// The monthly and per-second mock limits are separate budgets. Pro allows 100000 requests a
    /// month at up to 100 per second, so running at the full rate without pause would use the
    /// month's budget in 1000 seconds.
    /// </summary>
    public int MaxMockRequestsPerMonth { get; init; }
    public int MaxMockRequestsPerSecond { get; init; }

    // ── Feature gates ──────────────────────────────────────────────────────────

    public bool HasBranching { get; init; }
    /// <summary>
    /// Gates are independent booleans, and turning one on does not enable any other. Related pairs
    /// such as HasAuditLog and HasAuditLogExport therefore have to be set together by hand in each
    /// tier.
    /// </summary>
    public bool HasCustomRoles { get; init; }
    public bool HasScheduledTests { get; init; }
    public bool HasGovernance { get; init; }
    public bool HasRemoveBranding { get; init; }
    public bool HasProxyMode { get; init; }
    /// <summary>
    /// SAML SSO, SCIM provisioning, health analysis and audit-log export are true only in
    /// Enterprise.
    /// </summary>
    public bool HasSamlSso { get; init; }
    public bool HasScimProvisioning { get; init; }
    public bool HasCollectionImport { get; init; }
    public bool HasMcpWriteAccess { get; init; }
    public bool HasServiceCatalog { get; init; }
    public bool HasImpactAnalysis { get; init; }
    public bool HasHealthAnalysis { get; init; }
    public bool HasAuditLog { get; init; }
    public bool HasAuditLogExport { get; init; }
    public bool HasIntegrations { get; init; }

    // ── Retention settings ─────────────────────────────────────────────────────

    public int AuditLogRetentionDays { get; init; }
    /// <summary>
    /// Retention is 30 days for audit logs and 90 for governance snapshots in Free, Starter and
    /// Pro, and 365 for both in Enterprise. Free and Starter carry these values even though
    /// HasAuditLog and HasGovernance are false for them.
    /// </summary>
    public int GovernanceSnapshotRetentionDays { get; init; }

    // ── Static instances per tier ──────────────────────────────────────────────

    public static readonly PlanLimits Free = new()
    {
        MaxProjects = 2,
        MaxSpecsPerProject = 3,
        MaxEndpointsPerSpec = 20,
        MaxTestSuites = 2,
        MaxTestRunsPerMonth = 100,
        MaxMonitors = 0,
        MaxGatewayConnections = 0,
        MaxUsers = 1,
        MaxAiCreditsPerMonth = 20,
        MaxWebhooks = 0,
        MaxCustomDomains = 0,
        MaxCustomPages = 3,
        MaxTeams = 0,
        MaxScanProfiles = 1,
        MaxFixturesPerOwner = 5,
        MaxDependenciesPerProject = 5,
        MaxChatSessionsPerUser = 0,
        MaxChatMessagesPerDay = 0,
        MaxTestGenRunsPerDay = 0,
        MaxTestCasesPerRun = 0,
        MaxMockRequestsPerMonth = 1000,
        MaxMockRequestsPerSecond = 5,
        HasBranching = false,
        HasCustomRoles = false,
        HasScheduledTests = false,
        HasGovernance = false,
        HasRemoveBranding = false,
        HasProxyMode = false,
        HasSamlSso = false,
        HasScimProvisioning = false,
        HasCollectionImport = false,
        HasMcpWriteAccess = false,
        HasServiceCatalog = false,
        HasImpactAnalysis = false,
        HasHealthAnalysis = false,
        HasAuditLog = false,
        HasAuditLogExport = false,
        HasIntegrations = false,
        AuditLogRetentionDays = 30,
        GovernanceSnapshotRetentionDays = 90
    };

    /// <summary>
    /// Starter raises the endpoint, test-suite, user and custom-page caps to int.MaxValue. It keeps
    /// monitors, gateway connections and custom domains at 0, as in Free.
    /// </summary>
    public static readonly PlanLimits Starter = new()
    {
        MaxProjects = 10,
        MaxSpecsPerProject = 10,
        MaxEndpointsPerSpec = int.MaxValue,
        MaxTestSuites = int.MaxValue,
        MaxTestRunsPerMonth = 2000,
        MaxMonitors = 0,
        MaxGatewayConnections = 0,
        MaxUsers = int.MaxValue,
        MaxAiCreditsPerMonth = 200,
        MaxWebhooks = 3,
        MaxCustomDomains = 0,
        MaxCustomPages = int.MaxValue,
        MaxTeams = 3,
        MaxScanProfiles = 3,
        MaxFixturesPerOwner = 25,
        MaxDependenciesPerProject = 25,
        MaxChatSessionsPerUser = 10,
        MaxChatMessagesPerDay = 50,
        MaxTestGenRunsPerDay = 5,
        MaxTestCasesPerRun = 20,
        MaxMockRequestsPerMonth = 10000,
        MaxMockRequestsPerSecond = 20,
        HasBranching = false,
        HasCustomRoles = false,
        HasScheduledTests = true,
        HasGovernance = false,
        HasRemoveBranding = false,
        HasProxyMode = true,
        HasSamlSso = false,
        HasScimProvisioning = false,
        HasCollectionImport = true,
        HasMcpWriteAccess = true,
        HasServiceCatalog = false,
        HasImpactAnalysis = false,
        HasHealthAnalysis = false,
        HasAuditLog = false,
        HasAuditLogExport = false,
        HasIntegrations = false,
        AuditLogRetentionDays = 30,
        GovernanceSnapshotRetentionDays = 90
    };

    /// <summary>
    /// Pro keeps monitors (10), gateway connections (1), scan profiles and the AI, chat,
    /// test-generation and mock budgets finite. Every project, spec, webhook, custom-domain and
    /// team count is int.MaxValue.
    /// </summary>
    public static readonly PlanLimits Pro = new()
    {
        MaxProjects = int.MaxValue,
        MaxSpecsPerProject = int.MaxValue,
        MaxEndpointsPerSpec = int.MaxValue,
        MaxTestSuites = int.MaxValue,
        MaxTestRunsPerMonth = int.MaxValue,
        MaxMonitors = 10,
        MaxGatewayConnections = 1,
        MaxUsers = int.MaxValue,
        MaxAiCreditsPerMonth = 1000,
        MaxWebhooks = int.MaxValue,
        MaxCustomDomains = int.MaxValue,
        MaxCustomPages = int.MaxValue,
        MaxTeams = int.MaxValue,
        MaxScanProfiles = 10,
        MaxFixturesPerOwner = 100,
        MaxDependenciesPerProject = 100,
        MaxChatSessionsPerUser = 50,
        MaxChatMessagesPerDay = 500,
        MaxTestGenRunsPerDay = 20,
        MaxTestCasesPerRun = 50,
        MaxMockRequestsPerMonth = 100000,
        MaxMockRequestsPerSecond = 100,
        HasBranching = true,
        HasCustomRoles = true,
        HasScheduledTests = true,
        HasGovernance = true,
        HasRemoveBranding = true,
        HasProxyMode = true,
        HasSamlSso = false,
        HasScimProvisioning = false,
        HasCollectionImport = true,
        HasMcpWriteAccess = true,
        HasServiceCatalog = true,
        HasImpactAnalysis = true,
        HasHealthAnalysis = false,
        HasAuditLog = true,
        HasAuditLogExport = false,
        HasIntegrations = true,
        AuditLogRetentionDays = 30,
        GovernanceSnapshotRetentionDays = 90
    };

    /// <summary>
    /// Enterprise is the only tier in which every feature gate is true. ForTier returns this
    /// instance for PlanTier.Enterprise, while any tier value outside the four named cases falls
    /// back to Free rather than throwing.
    /// </summary>
    public static readonly PlanLimits Enterprise = new()
    {
        MaxProjects = int.MaxValue,
        MaxSpecsPerProject = int.MaxValue,
        MaxEndpointsPerSpec = int.MaxValue,
        MaxTestSuites = int.MaxValue,
        MaxTestRunsPerMonth = int.MaxValue,
        MaxMonitors = int.MaxValue,
        MaxGatewayConnections = int.MaxValue,
        MaxUsers = int.MaxValue,
        MaxAiCreditsPerMonth = 5000,
        MaxWebhooks = int.MaxValue,
        MaxCustomDomains = int.MaxValue,
        MaxCustomPages = int.MaxValue,
        MaxTeams = int.MaxValue,
        MaxScanProfiles = int.MaxValue,
        MaxFixturesPerOwner = int.MaxValue,
        MaxDependenciesPerProject = int.MaxValue,
        MaxChatSessionsPerUser = int.MaxValue,
        MaxChatMessagesPerDay = int.MaxValue,
        MaxTestGenRunsPerDay = int.MaxValue,
        MaxTestCasesPerRun = 100,
        MaxMockRequestsPerMonth = int.MaxValue,
        MaxMockRequestsPerSecond = int.MaxValue,
        HasBranching = true,
        HasCustomRoles = true,
        HasScheduledTests = true,
        HasGovernance = true,
        HasRemoveBranding = true,
        HasProxyMode = true,
        HasSamlSso = true,
        HasScimProvisioning = true,
        HasCollectionImport = true,
        HasMcpWriteAccess = true,
        HasServiceCatalog = true,
        HasImpactAnalysis = true,
        HasHealthAnalysis = true,
        HasAuditLog = true,
        HasAuditLogExport = true,
        HasIntegrations = true,
        AuditLogRetentionDays = 365,
        GovernanceSnapshotRetentionDays = 365
    };

    /// <summary>Returns the PlanLimits for the given PlanTier.</summary>
    public static PlanLimits ForTier(PlanTier tier) => tier switch
    {
        PlanTier.Free       => Free,
        PlanTier.Starter    => Starter,
        PlanTier.Pro        => Pro,
        PlanTier.Enterprise => Enterprise,
        _                   => Free
    };
}
