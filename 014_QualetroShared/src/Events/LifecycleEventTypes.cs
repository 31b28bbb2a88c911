/*
 * Holds the lifecycle event type strings as named constants and as two ordered arrays, and checks
 * webhook subscription strings against them. The constants give code a name for each type, but
 * validation does not read them. It reads All for exact types and Namespaces for wildcards of the
 * form "namespace.*", so a type only passes once its string is in All. IsValidSubscription decides
 * one entry, and AreAllValid applies it across a list. Matching is ordinal and ignores case
 * throughout.
 */
namespace Qualetro.Shared.Events;

/// <summary>
/// Canonical event type names for lifecycle events.
/// These map 1:1 with webhook subscription types from the OpenAPI spec.
/// </summary>
public static class LifecycleEventTypes
{
    // Test run events
    public const string TestRunCompleted = "test_run.completed";
    /// <summary>
    /// Each string here is also listed in All, which is what validation reads. A new constant is
    /// rejected by IsValidSubscription until the same string is added to All, and its namespace
    /// must be in Namespaces for a wildcard to cover it.
    /// </summary>
    public const string TestRunPassed = "test_run.passed";
    public const string TestRunFailed = "test_run.failed";
    public const string TestRunError = "test_run.error";

    // Spec lifecycle events
    public const string SpecPublished = "spec.published";
    public const string SpecDeprecated = "spec.deprecated";
    /// <summary>
    /// The prefix is spec, not a separate namespace, so a "spec.*" subscription covers this type
    /// too.
    /// </summary>
    public const string BreakingChangeDetected = "spec.breaking_change_detected";
    public const string SpecPromoted = "spec.promoted";
    public const string SpecDraftChanged = "spec.draft_changed";

    // Endpoint events
    public const string EndpointCreated = "endpoint.created";
    public const string EndpointUpdated = "endpoint.updated";
    public const string EndpointDeleted = "endpoint.deleted";

    // Version events
    public const string VersionCreated = "version.created";
    public const string VersionStatusChanged = "version.status_changed";

    // Schema events
    public const string SchemaCreated = "schema.created";
    public const string SchemaUpdated = "schema.updated";
    public const string SchemaDeleted = "schema.deleted";

    // Merge request events
    public const string MergeRequestCreated = "merge_request.created";
    public const string MergeRequestApproved = "merge_request.approved";
    public const string MergeRequestChangesRequested = "merge_request.changes_requested";
    public const string MergeRequestMerged = "merge_request.merged";
    public const string MergeRequestClosed = "merge_request.closed";

    // Project events
    public const string ProjectCreated = "project.created";
    public const string ProjectArchived = "project.archived";
    public const string ProjectMemberAdded = "project.member_added";
    public const string ProjectMemberRemoved = "project.member_removed";

    // Mock server events
    public const string MockServerEnabled = "mock_server.enabled";
    public const string MockServerDisabled = "mock_server.disabled";
    public const string MockServerConfigChanged = "mock_server.config_changed";

    // Schema drift events
    public const string SchemaDriftDetected = "schema_drift.detected";

    // Style guide events
    public const string StyleGuideViolationsFound = "style_guide.violations_found";
    public const string StyleGuidePublishBlocked = "style_guide.publish_blocked";
    public const string StyleGuideConfigChanged = "style_guide.config_changed";

    // Team events
    public const string TeamMemberInvited = "team.member_invited";
    public const string TeamMemberRemoved = "team.member_removed";
    public const string TeamRoleChanged = "team.role_changed";

    // Portal events
    public const string PortalBuildCompleted = "portal.build.completed";
    /// <summary>
    /// These types have three segments, yet Namespaces holds only portal. So "portal.*" is
    /// accepted, while "portal.build.*" strips to portal.build, finds no match and is rejected.
    /// </summary>
    public const string PortalBuildFailed = "portal.build.failed";

    // Snapshot events
    public const string SnapshotAutoSynced = "snapshot.auto_synced";

    // Governance events
    public const string GovernanceScoreCalculated = "governance.score_calculated";
    public const string GovernanceAlertCreated = "governance.alert_created";
    public const string GovernanceAlertResolved = "governance.alert_resolved";

    // Deprecation lifecycle events
    public const string DeprecationAnnounced = "deprecation.announced";
    /// <summary>
    /// Deprecation has eight types, and a single "deprecation.*" subscription covers all of them,
    /// since a wildcard is checked only against the namespace.
    /// </summary>
    public const string DeprecationApprovalRequested = "deprecation.approval_requested";
    public const string DeprecationRejected = "deprecation.rejected";
    public const string DeprecationCancelled = "deprecation.cancelled";
    public const string DeprecationGracePeriodStarted = "deprecation.grace_period_started";
    public const string DeprecationSunsetReminder = "deprecation.sunset_reminder";
    public const string DeprecationSunsetImminent = "deprecation.sunset_imminent";
    public const string DeprecationRetired = "deprecation.retired";

    // Gateway / Traffic-rules deployment events
    public const string GatewayDeploymentStarted = "gateway.deployment.started";
    /// <summary>
    /// Same three-segment shape as the portal types: "gateway.*" passes but "gateway.deployment.*"
    /// does not.
    /// </summary>
    public const string GatewayDeploymentSucceeded = "gateway.deployment.succeeded";
    public const string GatewayDeploymentFailed = "gateway.deployment.failed";
    public const string GatewayDeploymentRolledBack = "gateway.deployment.rolled_back";
    public const string GatewayDeploymentApprovalRequested = "gateway.deployment.approval_requested";

    // Uptime monitor events
    public const string MonitorCheckFailed = "monitor.check_failed";
    public const string MonitorIncidentOpened = "monitor.incident_opened";
    public const string MonitorIncidentResolved = "monitor.incident_resolved";
    public const string MonitorLatencyThreshold = "monitor.latency_threshold";
    /// <summary>
    /// Lives under monitor, not schema_drift, so a "schema_drift.*" subscription does not include
    /// it. A subscriber needs "monitor.*" or this exact string.
    /// </summary>
    public const string MonitorSchemaDriftDetected = "monitor.schema_drift_detected";
    public const string MonitorRecovered = "monitor.recovered";
    public const string MonitorNewEndpointsDetected = "monitor.new_endpoints_detected";
    public const string MonitorEndpointOrphaned = "monitor.endpoint_orphaned";

    // Security scan events
    public const string SecurityScanCompleted = "security.scan_completed";
    public const string SecurityFindingNew = "security.finding_new";
    public const string SecurityFindingReopened = "security.finding_reopened";

    // Cross-project dependency events
    public const string DependencyBreakingChange = "dependency.breaking_change";
    public const string DependencyPhaseBlocked = "dependency.phase_blocked";

    // Billing events
    public const string BillingPaymentFailed = "billing.payment_failed";
    /// <summary>
    /// Subscription matching ignores case, so "Billing.Grace_Period_Reminder" is accepted as this
    /// type, although the constant itself keeps the lowercase form.
    /// </summary>
    public const string BillingGracePeriodReminder = "billing.grace_period_reminder";
    public const string BillingGracePeriodExpired = "billing.grace_period_expired";
    public const string BillingDowngraded = "billing.downgraded";

    /// <summary>
    /// Validates that a subscription string is a known event type or namespace wildcard.
    /// </summary>
    public static bool IsValidSubscription(string subscription)
    {
        // Null, empty or whitespace-only input is rejected before any lookup, which also keeps the
        // EndsWith call and the range below from ever seeing null.
        if (string.IsNullOrWhiteSpace(subscription))
            return false;

        // Check exact match against all known types
        if (All.Contains(subscription, StringComparer.OrdinalIgnoreCase))
            return true;

        // Check namespace wildcard (e.g. "test_run.*")
        if (subscription.EndsWith(".*"))
        {
            // The range drops the final two characters, the ".*" suffix; for "Test_Run.*" this
            // gives "Test_Run".
            var ns = subscription[..^2];
            // Namespaces is compared ignoring case, so "Test_Run" matches test_run and the
            // subscription is accepted. A wildcard is matched against the namespace list only,
            // never against the type strings in All.
            return Namespaces.Contains(ns, StringComparer.OrdinalIgnoreCase);
        }

        // Anything else is rejected, such as an unknown type, a bare "*" or a pattern with the
        // star elsewhere like "spec.pub*".
        return false;
    }

    /// <summary>
    /// Validates an entire subscription list; returns true if all entries are valid.
    /// </summary>
    public static bool AreAllValid(string[] subscriptions)
    {
        // An empty array is invalid even though All over an empty sequence yields true, which is
        // why the Length check comes first. The list fails as soon as one entry fails, since All
        // stops at the first false, and a null array throws instead of returning false.
        return subscriptions.Length > 0 && subscriptions.All(IsValidSubscription);
    }

    // ───────────────────────── Public metadata ─────────────────────────
    // The webhook subscription editor can read these so the UI grouping and the
    // server-side validation stay in line with each other.

    /// <summary>Every supported namespace, in display order.</summary>
    public static readonly string[] Namespaces =
    [
        "test_run", "spec", "endpoint", "version", "schema", "merge_request", "project",
        "mock_server", "schema_drift", "style_guide", "team", "portal", "snapshot", "governance",
        "deprecation", "monitor", "gateway", "security", "dependency", "billing",
    ];

    /// <summary>Every concrete event type, in display order.</summary>
    public static readonly string[] All =
    [
        "test_run.completed", "test_run.passed", "test_run.failed", "test_run.error",
        "spec.published", "spec.deprecated", "spec.breaking_change_detected", "spec.promoted", "spec.draft_changed",
        "endpoint.created", "endpoint.updated", "endpoint.deleted",
        "version.created", "version.status_changed",
        "schema.created", "schema.updated", "schema.deleted",
        "merge_request.created", "merge_request.approved", "merge_request.changes_requested", "merge_request.merged", "merge_request.closed",
        "project.created", "project.archived", "project.member_added", "project.member_removed",
        "mock_server.enabled", "mock_server.disabled", "mock_server.config_changed",
        "schema_drift.detected",
        "style_guide.violations_found", "style_guide.publish_blocked", "style_guide.config_changed",
        "team.member_invited", "team.member_removed", "team.role_changed",
        "portal.build.completed", "portal.build.failed",
        "snapshot.auto_synced",
        "governance.score_calculated", "governance.alert_created", "governance.alert_resolved",
        "deprecation.announced", "deprecation.approval_requested", "deprecation.rejected",
        "deprecation.cancelled", "deprecation.grace_period_started", "deprecation.sunset_reminder",
        "deprecation.sunset_imminent", "deprecation.retired",
        "gateway.deployment.started", "gateway.deployment.succeeded", "gateway.deployment.failed",
        "gateway.deployment.rolled_back", "gateway.deployment.approval_requested",
        "monitor.check_failed", "monitor.incident_opened", "monitor.incident_resolved",
        "monitor.latency_threshold", "monitor.schema_drift_detected", "monitor.recovered",
        "monitor.new_endpoints_detected", "monitor.endpoint_orphaned",
        "security.scan_completed", "security.finding_new", "security.finding_reopened",
        "dependency.breaking_change", "dependency.phase_blocked",
        "billing.payment_failed", "billing.grace_period_reminder", "billing.grace_period_expired", "billing.downgraded",
    ];
}
