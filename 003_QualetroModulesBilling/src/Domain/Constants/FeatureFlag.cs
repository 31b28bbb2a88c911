/*
 * Maps the string keys of plan features to the matching boolean on PlanLimits, so callers holding
 * a key can ask whether a plan includes that feature.
 */
using Qualetro.Modules.Billing.Domain.ValueObjects;

namespace Qualetro.Modules.Billing.Domain.Constants;

public static class FeatureFlag
{
    public const string Branching = "branching";
    public const string CustomRoles = "custom_roles";
    public const string ScheduledTests = "scheduled_tests";
    public const string Governance = "governance";
    public const string RemoveBranding = "remove_branding";
    public const string ProxyMode = "proxy_mode";
    public const string SamlSso = "saml_sso";
    public const string ScimProvisioning = "scim_provisioning";
    public const string CollectionImport = "collection_import";
    public const string McpWriteAccess = "mcp_write_access";
    public const string ServiceCatalog = "service_catalog";
    public const string ImpactAnalysis = "impact_analysis";
    public const string HealthAnalysis = "health_analysis";
    public const string AuditLog = "audit_log";
    /// <summary>
    /// Kept separate from AuditLog, so a plan can have the log without the export; each is read
    /// from its own PlanLimits property.
    /// </summary>
    public const string AuditLogExport = "audit_log_export";
    public const string Integrations = "integrations";

    /// <summary>
    /// Each arm reads exactly one PlanLimits property. Matching is exact and case-sensitive, so
    /// "Branching" or any key without an arm falls to the discard and throws
    /// ArgumentOutOfRangeException rather than returning false. A new constant therefore needs its
    /// own arm here before it can be checked.
    /// </summary>
    public static bool IsFeatureEnabled(PlanLimits limits, string featureFlag) => featureFlag switch
    {
        Branching => limits.HasBranching,
        CustomRoles => limits.HasCustomRoles,
        ScheduledTests => limits.HasScheduledTests,
        Governance => limits.HasGovernance,
        RemoveBranding => limits.HasRemoveBranding,
        ProxyMode => limits.HasProxyMode,
        SamlSso => limits.HasSamlSso,
        ScimProvisioning => limits.HasScimProvisioning,
        CollectionImport => limits.HasCollectionImport,
        McpWriteAccess => limits.HasMcpWriteAccess,
        ServiceCatalog => limits.HasServiceCatalog,
        ImpactAnalysis => limits.HasImpactAnalysis,
        HealthAnalysis => limits.HasHealthAnalysis,
        AuditLog => limits.HasAuditLog,
        AuditLogExport => limits.HasAuditLogExport,
        Integrations => limits.HasIntegrations,
        _ => throw new ArgumentOutOfRangeException(nameof(featureFlag), featureFlag, $"Unknown feature flag: '{featureFlag}'")
    };
}
