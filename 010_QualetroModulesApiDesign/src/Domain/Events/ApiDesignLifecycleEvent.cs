/*
 * Builds the event records the API design module raises when specs, versions, endpoints, schemas,
 * style guides, governance, deprecations, dependencies and merge requests change. Each public
 * static factory passes a fixed dot-separated type string to the one constructor. Its object
 * initializer then fills the shared LifecycleEvent fields (organization, project, actor, related
 * entity) and only the fields of this record that matter to that event, so every other nullable
 * field stays null. Status changes are written as literal strings such as draft, published and
 * deprecated, so consumers compare text. Factories without actor parameters stamp actor id 0 and
 * the name System, and the five merge request factories all go through one private builder that
 * copies a MergeRequestEventContext.
 */
using Qualetro.Shared.Events;

namespace Qualetro.Modules.ApiDesign.Domain.Events;

/// <summary>
/// A record, so two instances with equal field values compare equal, and a with-expression copies
/// every field, including the event type fixed at construction. Fields are grouped by the events
/// that use them. A consumer has to read LifecycleEventType to know which groups are filled,
/// because a field a factory does not set is null rather than zero or false.
/// </summary>
public record ApiDesignLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Get-only, so it can be assigned only in the constructor below. The factories' object
    /// initializers cannot overwrite it, which keeps each type string tied to the factory that
    /// chose it.
    /// </summary>
    public override string LifecycleEventType { get; }

    /// <summary>
    /// Assigned by every factory, together with SpecName. The organization-level style guide config
    /// event has no spec parameter and fills this with Guid.Empty.
    /// </summary>
    public Guid SpecPublicId { get; init; }
    public string SpecName { get; init; }
    public string? ProjectName { get; init; }
    public Guid? ProjectPublicId { get; init; }
    public Guid? VersionPublicId { get; init; }
    public string? VersionNumber { get; init; }
    /// <summary>
    /// Status values are plain string literals set by the factories: draft, published, deprecated,
    /// pendingApproval, rejected and retired. The exceptions are VersionStatusChanged and the merge
    /// request events, which pass the caller's text through. Many events set only NewStatus, for
    /// example VersionCreated, DeprecationAnnounced, DeprecationRetired and every merge request
    /// event.
    /// </summary>
    public string? PreviousStatus { get; init; }
    public string? NewStatus { get; init; }
    /// <summary>
    /// Filled by the three endpoint create, update and delete factories, and, for method and path
    /// only, by SpecDraftChanged.
    /// </summary>
    public string? EndpointMethod { get; init; }
    public string? EndpointPath { get; init; }
    public string? EndpointSummary { get; init; }
    public string? SchemaName { get; init; }
    /// <summary>
    /// Filled only by the two style guide violation factories and copied as given, with no range
    /// check.
    /// </summary>
    public int? ViolationErrorCount { get; init; }
    public int? ViolationWarningCount { get; init; }
    /// <summary>
    /// Set only by StyleGuideConfigChanged, along with EnforceOnPublish. On every other event both
    /// are null, so a null here does not mean disabled.
    /// </summary>
    public bool? IsStyleGuideEnabled { get; init; }
    public bool? EnforceOnPublish { get; init; }
    /// <summary>
    /// Set by BreakingChangeDetected and DependencyBreakingChange, copied without a check, so a
    /// count of zero still yields the event.
    /// </summary>
    public int? BreakingChangeCount { get; init; }

    // Promotion fields
    public Guid? EnvironmentPublicId { get; init; }
    public string? EnvironmentName { get; init; }
    /// <summary>
    /// SpecPromoted requires FrozeVersion and defaults IsDocsSource and IsRollback to false, so a
    /// promotion event always carries all three as non-null values. Every other event leaves them
    /// null.
    /// </summary>
    public bool? FrozeVersion { get; init; }
    public bool? IsDocsSource { get; init; }
    public bool? IsRollback { get; init; }

    // Draft endpoint change fields
    public string? ChangeKind { get; init; }
    /// <summary>
    /// The draft change fields come only from SpecDraftChanged. That event also fills the long ids
    /// EndpointId, SpecVersionId and SpecId, which sit alongside the Guid public ids used
    /// everywhere else.
    /// </summary>
    public bool? IsSafeChange { get; init; }
    public string? ChangeDescription { get; init; }
    public long? EndpointId { get; init; }

    public long? SpecVersionId { get; init; }
    public long? SpecId { get; init; }

    // Governance / Deprecation / Dependency fields
    public int? GovernanceOverallScore { get; init; }
    /// <summary>
    /// Scores are copied as passed. Nothing here checks their range or how the overall score
    /// relates to the four component scores.
    /// </summary>
    public int? GovernanceStyleGuideScore { get; init; }
    public int? GovernanceDocumentationScore { get; init; }
    public int? GovernanceSecurityScore { get; init; }
    public int? GovernanceConsistencyScore { get; init; }
    /// <summary>
    /// GovernanceAlertCreated fills the alert type, severity and message, while
    /// GovernanceAlertResolved fills only the type.
    /// </summary>
    public string? GovernanceAlertType { get; init; }
    public string? GovernanceAlertSeverity { get; init; }
    public string? GovernanceAlertMessage { get; init; }
    /// <summary>
    /// The sunset time is set by the approval requested, grace period, sunset reminder and sunset
    /// imminent factories.
    /// </summary>
    public DateTimeOffset? DeprecationSunsetAt { get; init; }
    /// <summary>
    /// Three factories compute this as sunsetAt minus the current UTC time, and the int cast
    /// truncates the result toward zero. DeprecationSunsetReminder takes it directly from the
    /// caller instead.
    /// </summary>
    public int? DeprecationDaysRemaining { get; init; }
    /// <summary>
    /// Used for two different counts: the dependents affected by a breaking change, and the active
    /// dependents when a deprecation phase is blocked.
    /// </summary>
    public int? AffectedDependentCount { get; init; }
    public string? OverallImpactSeverity { get; init; }

    // Merge request fields
    public string? MergeRequestTitle { get; init; }
    /// <summary>
    /// The merge request fields, down to HasBreakingChanges, are copied one to one from
    /// MergeRequestEventContext by MergeRequestEvent and are null on all other events.
    /// </summary>
    public string? SourceBranchName { get; init; }
    public int? EndpointsAdded { get; init; }
    public int? EndpointsModified { get; init; }
    public int? EndpointsRemoved { get; init; }
    public int? SchemasAdded { get; init; }
    public int? SchemasModified { get; init; }
    public int? SchemasRemoved { get; init; }
    public int? ConflictCount { get; init; }
    public bool? HasBreakingChanges { get; init; }

    /// <summary>
    /// This constructor is the only place LifecycleEventType is set. The factories pass names made
    /// of an area prefix and an action, such as spec.published or deprecation.retired. Code that
    /// calls it directly can choose any string and must fill the other fields itself.
    /// </summary>
    public ApiDesignLifecycleEvent(string lifecycleEventType) =>
        LifecycleEventType = lifecycleEventType;

    /// <summary>
    /// Records one version moving from draft to published. RelatedEntityId is the version, both
    /// spec and version identities are copied, and the status pair is hard-coded rather than read
    /// from the version. ProjectName is optional and stays null when it is left out.
    /// </summary>
    public static ApiDesignLifecycleEvent SpecPublished(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber,
        string? projectName = null) => new("spec.published")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ProjectName = projectName,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            PreviousStatus = "draft",
            NewStatus = "published"
        };

    /// <summary>
    /// Promotes a version into an environment, with the version as the related entity. Unlike
    /// SpecPublished it takes no project public id or project name, so those stay null. The
    /// environment's public id and name are both copied.
    /// </summary>
    public static ApiDesignLifecycleEvent SpecPromoted(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber,
        Guid environmentPublicId, string environmentName,
        bool frozeVersion,
        bool isDocsSource = false,
        bool isRollback = false) => new("spec.promoted")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            EnvironmentPublicId = environmentPublicId,
            EnvironmentName = environmentName,
            FrozeVersion = frozeVersion,
            IsDocsSource = isDocsSource,
            IsRollback = isRollback
        };

    /// <summary>
    /// Describes one edit to a draft endpoint. Unlike most factories, the related entity is the
    /// specification itself, typed ApiSpecification, and not the endpoint. The endpoint is
    /// identified by its long EndpointId plus method and path. No status and no version public id
    /// are set, and the change kind and safe flag pass through unchecked.
    /// </summary>
    public static ApiDesignLifecycleEvent SpecDraftChanged(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        long specId, long specVersionId, long endpointId,
        string changeKind, bool isSafeChange, string changeDescription,
        string endpointPath, string endpointMethod) => new("spec.draft_changed")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "ApiSpecification",
            SpecPublicId = specPublicId,
            SpecName = specName,
            SpecId = specId,
            SpecVersionId = specVersionId,
            EndpointId = endpointId,
            ChangeKind = changeKind,
            IsSafeChange = isSafeChange,
            ChangeDescription = changeDescription,
            EndpointPath = endpointPath,
            EndpointMethod = endpointMethod
        };

    /// <summary>
    /// Hard-codes published to deprecated for a whole version, whatever status the version held
    /// before. The deprecation.* factories further down form a separate family with their own rules
    /// for the related entity.
    /// </summary>
    public static ApiDesignLifecycleEvent SpecDeprecated(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber) => new("spec.deprecated")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            PreviousStatus = "published",
            NewStatus = "deprecated"
        };

    /// <summary>
    /// Carries only the number of breaking changes, not the changes themselves. The project name is
    /// optional here, as in SpecPublished.
    /// </summary>
    public static ApiDesignLifecycleEvent BreakingChangeDetected(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber,
        int breakingChangeCount,
        string? projectName = null) => new("spec.breaking_change_detected")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ProjectName = projectName,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            BreakingChangeCount = breakingChangeCount
        };

    /// <summary>
    /// Reports a new version with NewStatus draft and leaves PreviousStatus null.
    /// </summary>
    public static ApiDesignLifecycleEvent VersionCreated(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber) => new("version.created")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            NewStatus = "draft"
        };

    /// <summary>
    /// The general transition event. Both statuses come from the caller as free text, so unlike the
    /// fixed-status factories it can describe any pair, including two identical values.
    /// </summary>
    public static ApiDesignLifecycleEvent VersionStatusChanged(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber,
        string previousStatus, string newStatus) => new("version.status_changed")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            PreviousStatus = previousStatus,
            NewStatus = newStatus
        };

    /// <summary>
    /// The endpoint create, update and delete factories build identical payloads and differ only in
    /// the type string. RelatedEntityId is the endpoint's public id, and only the version public id
    /// is carried, not the version number.
    /// </summary>
    public static ApiDesignLifecycleEvent EndpointCreated(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, Guid endpointPublicId,
        string method, string path, string summary) => new("endpoint.created")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = endpointPublicId,
            RelatedEntityType = "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            EndpointMethod = method,
            EndpointPath = path,
            EndpointSummary = summary
        };

    /// <summary>
    /// Same payload as EndpointCreated. Method, path and summary are whatever the caller passes,
    /// and no earlier values are kept alongside them.
    /// </summary>
    public static ApiDesignLifecycleEvent EndpointUpdated(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, Guid endpointPublicId,
        string method, string path, string summary) => new("endpoint.updated")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = endpointPublicId,
            RelatedEntityType = "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            EndpointMethod = method,
            EndpointPath = path,
            EndpointSummary = summary
        };

    /// <summary>
    /// Same payload again. The removed endpoint is described only by the method, path and summary
    /// the caller supplies.
    /// </summary>
    public static ApiDesignLifecycleEvent EndpointDeleted(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, Guid endpointPublicId,
        string method, string path, string summary) => new("endpoint.deleted")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = endpointPublicId,
            RelatedEntityType = "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            EndpointMethod = method,
            EndpointPath = path,
            EndpointSummary = summary
        };

    /// <summary>
    /// The schema factories mirror the endpoint ones: the related entity is the schema's public id,
    /// and SchemaName is the only schema detail carried.
    /// </summary>
    public static ApiDesignLifecycleEvent SchemaCreated(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, Guid schemaPublicId, string schemaName) => new("schema.created")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = schemaPublicId,
            RelatedEntityType = "Schema",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            SchemaName = schemaName
        };

    /// <summary>
    /// Identical to SchemaCreated apart from the type string. Only one name is carried, so a rename
    /// shows just the name passed in.
    /// </summary>
    public static ApiDesignLifecycleEvent SchemaUpdated(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, Guid schemaPublicId, string schemaName) => new("schema.updated")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = schemaPublicId,
            RelatedEntityType = "Schema",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            SchemaName = schemaName
        };

    /// <summary>
    /// Identical payload under schema.deleted. The name comes from the caller, since nothing else
    /// in the event describes the removed schema.
    /// </summary>
    public static ApiDesignLifecycleEvent SchemaDeleted(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, Guid schemaPublicId, string schemaName) => new("schema.deleted")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = schemaPublicId,
            RelatedEntityType = "Schema",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            SchemaName = schemaName
        };

    /// <summary>
    /// Reports style guide findings against the whole specification, typed ApiSpecification, with
    /// only the error and warning totals. No version is set.
    /// </summary>
    public static ApiDesignLifecycleEvent StyleGuideViolationsFound(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        int errorCount, int warningCount) => new("style_guide.violations_found")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "ApiSpecification",
            SpecPublicId = specPublicId,
            SpecName = specName,
            ViolationErrorCount = errorCount,
            ViolationWarningCount = warningCount
        };

    /// <summary>
    /// Has the same fields as StyleGuideViolationsFound, so only the type string separates a
    /// blocked publish from a plain report.
    /// </summary>
    public static ApiDesignLifecycleEvent StyleGuidePublishBlocked(
        long organizationId, long projectId, Guid projectPublicId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        int errorCount, int warningCount) => new("style_guide.publish_blocked")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ProjectPublicId = projectPublicId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "ApiSpecification",
            SpecPublicId = specPublicId,
            SpecName = specName,
            ViolationErrorCount = errorCount,
            ViolationWarningCount = warningCount
        };

    /// <summary>
    /// Copies the overall score and the four component scores as given. It sets no project public
    /// id and no version, so it describes the spec level.
    /// </summary>
    public static ApiDesignLifecycleEvent GovernanceScoreCalculated(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        int overallScore, int styleGuideScore, int documentationScore,
        int securityScore, int consistencyScore) => new("governance.score_calculated")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "ApiSpecification",
            SpecPublicId = specPublicId,
            SpecName = specName,
            GovernanceOverallScore = overallScore,
            GovernanceStyleGuideScore = styleGuideScore,
            GovernanceDocumentationScore = documentationScore,
            GovernanceSecurityScore = securityScore,
            GovernanceConsistencyScore = consistencyScore
        };

    /// <summary>
    /// RelatedEntityType is GovernanceAlert, but RelatedEntityId is the spec's public id because
    /// there is no alert id parameter. Consumers can tie the event to an alert only through spec
    /// and alert type.
    /// </summary>
    public static ApiDesignLifecycleEvent GovernanceAlertCreated(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        string alertType, string severity, string message) => new("governance.alert_created")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "GovernanceAlert",
            SpecPublicId = specPublicId,
            SpecName = specName,
            GovernanceAlertType = alertType,
            GovernanceAlertSeverity = severity,
            GovernanceAlertMessage = message
        };

    /// <summary>
    /// Carries only the alert type, leaving severity and message null, so a resolution matches its
    /// alert through spec and type.
    /// </summary>
    public static ApiDesignLifecycleEvent GovernanceAlertResolved(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        string alertType) => new("governance.alert_resolved")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "GovernanceAlert",
            SpecPublicId = specPublicId,
            SpecName = specName,
            GovernanceAlertType = alertType
        };

    /// <summary>
    /// First of the deprecation factories, which all share two rules. RelatedEntityId falls back to
    /// the spec public id when versionPublicId is null. RelatedEntityType is SpecVersion only when
    /// entityType equals specVersion exactly, in a case-sensitive ordinal comparison; any other
    /// value, SpecVersion included, becomes Endpoint. For example, entityType endpoint with a null
    /// version gives type Endpoint carrying the spec's id.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationAnnounced(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType,
        DateTimeOffset sunsetAt) => new("deprecation.announced")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            NewStatus = "deprecated"
        };

    /// <summary>
    /// Sets status pendingApproval and computes the days until sunset at build time. The cast
    /// truncates toward zero, so 10.6 days gives 10 and 0.9 days gives 0. A sunset already past
    /// gives a negative number, because nothing clamps it here.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationApprovalRequested(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType,
        DateTimeOffset sunsetAt) => new("deprecation.approval_requested")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            NewStatus = "pendingApproval",
            DeprecationSunsetAt = sunsetAt,
            DeprecationDaysRemaining = (int)(sunsetAt - DateTimeOffset.UtcNow).TotalDays
        };

    /// <summary>
    /// Moves pendingApproval to rejected. Like the other deprecation factories, it relies on the
    /// caller's entityType string for the related type.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationRejected(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType) => new("deprecation.rejected")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            PreviousStatus = "pendingApproval",
            NewStatus = "rejected"
        };

    /// <summary>
    /// Reverses a deprecation by going from deprecated back to published, whatever status the
    /// entity held before deprecation.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationCancelled(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType) => new("deprecation.cancelled")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            PreviousStatus = "deprecated",
            NewStatus = "published"
        };

    /// <summary>
    /// Raised by the system: ActorUserId is 0 and the name is System, since there are no actor
    /// parameters. Days remaining uses the same truncating formula as approval requests and can
    /// likewise be negative.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationGracePeriodStarted(
        long organizationId, long projectId,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType,
        DateTimeOffset sunsetAt) => new("deprecation.grace_period_started")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = 0,
            ActorUserName = "System",
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            DeprecationSunsetAt = sunsetAt,
            DeprecationDaysRemaining = (int)(sunsetAt - DateTimeOffset.UtcNow).TotalDays
        };

    /// <summary>
    /// Unlike the other timed deprecation events, daysRemaining is taken from the caller rather
    /// than computed, so it need not match sunsetAt minus the current time.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationSunsetReminder(
        long organizationId, long projectId,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType,
        DateTimeOffset sunsetAt, int daysRemaining) => new("deprecation.sunset_reminder")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = 0,
            ActorUserName = "System",
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            DeprecationSunsetAt = sunsetAt,
            DeprecationDaysRemaining = daysRemaining
        };

    /// <summary>
    /// Clamps days remaining at zero with Math.Max. A sunset 2.5 days in the past gives TotalDays
    /// -2.5, cast to -2, reported as 0; one 1.8 days ahead gives 1.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationSunsetImminent(
        long organizationId, long projectId,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType,
        DateTimeOffset sunsetAt) => new("deprecation.sunset_imminent")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = 0,
            ActorUserName = "System",
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            DeprecationSunsetAt = sunsetAt,
            DeprecationDaysRemaining = Math.Max(0, (int)(sunsetAt - DateTimeOffset.UtcNow).TotalDays)
        };

    /// <summary>
    /// The final system-raised step, with NewStatus retired. No PreviousStatus and no sunset time
    /// are recorded.
    /// </summary>
    public static ApiDesignLifecycleEvent DeprecationRetired(
        long organizationId, long projectId,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType) => new("deprecation.retired")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = 0,
            ActorUserName = "System",
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            NewStatus = "retired"
        };

    /// <summary>
    /// Adds the affected dependent count and a free-text impact severity to the breaking change
    /// count. Unlike BreakingChangeDetected, it sets no project public id or project name.
    /// </summary>
    public static ApiDesignLifecycleEvent DependencyBreakingChange(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        Guid versionPublicId, string versionNumber,
        int breakingChangeCount, int affectedDependentCount,
        string overallImpactSeverity) => new("dependency.breaking_change")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = versionPublicId,
            RelatedEntityType = "SpecVersion",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            VersionNumber = versionNumber,
            BreakingChangeCount = breakingChangeCount,
            AffectedDependentCount = affectedDependentCount,
            OverallImpactSeverity = overallImpactSeverity
        };

    /// <summary>
    /// Raised by the system. The active dependent count goes into AffectedDependentCount, the same
    /// field DependencyBreakingChange uses, so its meaning depends on the event type.
    /// </summary>
    public static ApiDesignLifecycleEvent DependencyPhaseBlocked(
        long organizationId, long projectId,
        Guid specPublicId, string specName,
        Guid? versionPublicId, string entityType,
        int activeDependentCount) => new("dependency.phase_blocked")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = 0,
            ActorUserName = "System",
            RelatedEntityId = versionPublicId ?? specPublicId,
            RelatedEntityType = entityType == "specVersion" ? "SpecVersion" : "Endpoint",
            SpecPublicId = specPublicId,
            SpecName = specName,
            VersionPublicId = versionPublicId,
            AffectedDependentCount = activeDependentCount
        };

    /// <summary>
    /// The five merge request factories share one signature and differ only in the type string they
    /// hand to MergeRequestEvent. A new merge request event can follow the same one-line pattern.
    /// </summary>
    public static ApiDesignLifecycleEvent MergeRequestCreated(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        MergeRequestEventContext context)
        => MergeRequestEvent("merge_request.created", organizationId, projectId, actorUserId, actorUserName, specPublicId, specName, context);

    /// <summary>
    /// Hands merge_request.approved to the builder. The resulting status comes from
    /// context.NewStatus, not from this method.
    /// </summary>
    public static ApiDesignLifecycleEvent MergeRequestApproved(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        MergeRequestEventContext context)
        => MergeRequestEvent("merge_request.approved", organizationId, projectId, actorUserId, actorUserName, specPublicId, specName, context);

    public static ApiDesignLifecycleEvent MergeRequestChangesRequested(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        MergeRequestEventContext context)
        => MergeRequestEvent("merge_request.changes_requested", organizationId, projectId, actorUserId, actorUserName, specPublicId, specName, context);

    /// <summary>
    /// Hands merge_request.merged to the builder. Counts and the breaking flag are those in the
    /// context at call time.
    /// </summary>
    public static ApiDesignLifecycleEvent MergeRequestMerged(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        MergeRequestEventContext context)
        => MergeRequestEvent("merge_request.merged", organizationId, projectId, actorUserId, actorUserName, specPublicId, specName, context);

    public static ApiDesignLifecycleEvent MergeRequestClosed(
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        MergeRequestEventContext context)
        => MergeRequestEvent("merge_request.closed", organizationId, projectId, actorUserId, actorUserName, specPublicId, specName, context);

    /// <summary>
    /// The shared builder. The related entity is the merge request's public id from the context.
    /// Title, branch name, every count, the breaking flag and NewStatus are all copied straight
    /// from the context, so it must hold final values before any of the five factories is called.
    /// No version and no project public id are set.
    /// </summary>
    private static ApiDesignLifecycleEvent MergeRequestEvent(
        string eventType,
        long organizationId, long projectId,
        long actorUserId, string actorUserName,
        Guid specPublicId, string specName,
        MergeRequestEventContext context) => new(eventType)
    {
        OrganizationId = organizationId,
        ProjectId = projectId,
        ActorUserId = actorUserId,
        ActorUserName = actorUserName,
        RelatedEntityId = context.MergeRequestPublicId,
        RelatedEntityType = "MergeRequest",
        SpecPublicId = specPublicId,
        SpecName = specName,
        MergeRequestTitle = context.Title,
        SourceBranchName = context.SourceBranchName,
        EndpointsAdded = context.EndpointsAdded,
        EndpointsModified = context.EndpointsModified,
        EndpointsRemoved = context.EndpointsRemoved,
        SchemasAdded = context.SchemasAdded,
        SchemasModified = context.SchemasModified,
        SchemasRemoved = context.SchemasRemoved,
        ConflictCount = context.ConflictCount,
        HasBreakingChanges = context.HasBreakingChanges,
        NewStatus = context.NewStatus
    };

    /// <summary>
    /// Organization-level event that takes no project, spec or related entity id, so ProjectId and
    /// RelatedEntityId keep whatever defaults the base type gives. SpecPublicId is Guid.Empty,
    /// SpecName is an empty string, RelatedEntityType names the config, and the two booleans are
    /// stored as passed.
    /// </summary>
    public static ApiDesignLifecycleEvent StyleGuideConfigChanged(
        long organizationId, long actorUserId, string actorUserName,
        bool isEnabled, bool enforceOnPublish) => new("style_guide.config_changed")
        {
            OrganizationId = organizationId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityType = "OrgStyleGuideConfig",
            SpecPublicId = Guid.Empty,
            SpecName = string.Empty,
            IsStyleGuideEnabled = isEnabled,
            EnforceOnPublish = enforceOnPublish
        };
}
