namespace Qualetro.Modules.Notifications.Domain.Enums;

/// <summary>
/// Types of in-app notifications sent to users
/// </summary>
public static class NotificationType
{
    /// <summary>Test case failed during execution</summary>
    public const string TestFailed = "test_failed";

    /// <summary>Test case passed (optional notification)</summary>
    public const string TestPassed = "test_passed";

    /// <summary>New API version was published</summary>
    public const string VersionPublished = "version_published";

    /// <summary>New endpoint was added to an API</summary>
    public const string EndpointAdded = "endpoint_added";

    /// <summary>OpenAPI spec was imported/updated</summary>
    public const string SpecImported = "spec_imported";

    /// <summary>Mock server error occurred</summary>
    public const string MockServerError = "mock_server_error";

    /// <summary>Breaking change detected in consumed dependency</summary>
    public const string DependencyBreakingChange = "dependency.breaking_change";

    /// <summary>Critical architecture finding detected</summary>
    public const string ArchitectureCriticalFinding = "architecture.critical_finding";

    #region Billing Lifecycle
    /// <summary>
    /// These dotted names share their prefix with a category key, so GetCategory resolves
    /// "billing.invoice_paid" to Billing.
    /// </summary>
    public const string BillingInvoicePaid = "billing.invoice_paid";
    public const string BillingPaymentFailed = "billing.payment_failed";
    public const string BillingGracePeriodReminder = "billing.grace_period_reminder";
    public const string BillingGracePeriodExpired = "billing.grace_period_expired";
    public const string BillingDowngraded = "billing.downgraded";
    public const string BillingTrialStarted = "billing.trial_started";
    public const string BillingTrialExpiring = "billing.trial_expiring";
    public const string BillingTrialExpired = "billing.trial_expired";
    public const string BillingTrialRecovery = "billing.trial_recovery";
    #endregion

    #region Portal Custom Domain Lifecycle
    public const string PortalCustomDomainSuspended = "portal.custom_domain_suspended";
    #endregion

    #region Merge Request Lifecycle
    /// <summary>
    /// The "merge_request" prefix maps to the API design category in GetCategory.
    /// </summary>
    public const string MergeRequestReviewRequested = "merge_request.review_requested";
    public const string MergeRequestApproved = "merge_request.approved";
    public const string MergeRequestChangesRequested = "merge_request.changes_requested";
    public const string MergeRequestMerged = "merge_request.merged";
    #endregion

    /// <summary>
    /// All valid notification types
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        TestFailed,
        TestPassed,
        VersionPublished,
        EndpointAdded,
        SpecImported,
        MockServerError,
        DependencyBreakingChange,
        ArchitectureCriticalFinding,
        BillingInvoicePaid,
        BillingPaymentFailed,
        BillingGracePeriodReminder,
        BillingGracePeriodExpired,
        BillingDowngraded,
        BillingTrialStarted,
        BillingTrialExpiring,
        BillingTrialExpired,
        BillingTrialRecovery,
        PortalCustomDomainSuspended,
        MergeRequestReviewRequested,
        MergeRequestApproved,
        MergeRequestChangesRequested,
        MergeRequestMerged
    ];

    /// <summary>
    /// Checks if a notification type is valid
    /// </summary>
    public static bool IsValid(string type) => All.Contains(type);
}
