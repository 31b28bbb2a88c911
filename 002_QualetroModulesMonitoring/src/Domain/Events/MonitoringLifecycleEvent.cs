/*
 * Defines the monitoring module's lifecycle events, which add monitor, incident, drift and API
 * specification fields to the shared lifecycle event. Each static factory builds one event kind.
 * It passes a fixed type string to the constructor, then fills the shared organization, project,
 * actor and related-entity fields with an object initializer. It also sets the monitor fields that
 * kind uses and leaves the rest null. A separate summary record carries per-item drift details,
 * which the drift factory attaches in capped form.
 */
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Shared.Events;
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Monitoring.Domain.Events;

/// <summary>
/// A record, so the factories can fill the init-only properties through object initializers, and
/// instances compare by value.
/// </summary>
public record MonitoringLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Upper bound on drift summaries kept per event; SchemaDriftDetected cuts longer lists down to
    /// this many.
    /// </summary>
    public const int MaxDriftItemSummaries = 5;

    /// <summary>
    /// Set once by the constructor and returned by the override, so each instance reports the kind
    /// string it was built with, such as "monitor.check_failed".
    /// </summary>
    private readonly string _lifecycleEventType;

    public override string LifecycleEventType => _lifecycleEventType;

    /// <summary>
    /// Non-nullable, and set by every factory except NewEndpointsDetected, which leaves it at its
    /// default value.
    /// </summary>
    public Guid MonitorPublicId { get; init; }
    public string? MonitorName { get; init; }
    public MonitorStatus? MonitorStatus { get; init; }
    public int? StatusCode { get; init; }
    public long? ResponseTimeMs { get; init; }
    public int? DriftCount { get; init; }
    public string? IncidentCause { get; init; }
    public string? ProjectName { get; init; }
    public string? EnvironmentName { get; init; }
    public int? ConsecutiveFailures { get; init; }
    public long? IncidentDurationSeconds { get; init; }
    public string? TargetUrl { get; init; }
    public string? HttpMethod { get; init; }
    public int? DriftErrorCount { get; init; }
    public int? DriftWarningCount { get; init; }
    /// <summary>
    /// Only SchemaDriftDetected fills this, and through that factory it never holds more than
    /// MaxDriftItemSummaries entries.
    /// </summary>
    public IReadOnlyList<MonitoringDriftItemSummary>? DriftItems { get; init; }
    public int? NewEndpointCount { get; init; }
    public string? SpecName { get; init; }
    public string? VersionLabel { get; init; }
    public Guid? SpecPublicId { get; init; }
    public Guid? VersionPublicId { get; init; }

    /// <summary>
    /// Accepts any string without checking it; the factories below are the only callers shown and
    /// each passes its own fixed "monitor.*" value.
    /// </summary>
    public MonitoringLifecycleEvent(string lifecycleEventType)
    {
        _lifecycleEventType = lifecycleEventType;
    }

    /// <summary>
    /// Copies the caller's status as given, unlike IncidentOpened and IncidentResolved, which fix
    /// it. Response time is required here, while the status code may be null when no response
    /// arrived.
    /// </summary>
    public static MonitoringLifecycleEvent CheckFailed(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName, MonitorStatus monitorStatus,
        int? statusCode, long responseTimeMs)
        => new("monitor.check_failed")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName,
            MonitorStatus = monitorStatus,
            StatusCode = statusCode,
            ResponseTimeMs = responseTimeMs
        };

    /// <summary>
    /// Always records MonitorStatus.Down, whatever the monitor's prior state. The cause is
    /// required, while URL, method, failure count and display names are optional and stay null when
    /// omitted.
    /// </summary>
    public static MonitoringLifecycleEvent IncidentOpened(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName, string cause,
        int? statusCode = null, string? targetUrl = null,
        string? httpMethod = null, int? consecutiveFailures = null,
        string? projectName = null, string? environmentName = null)
        => new("monitor.incident_opened")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName,
            MonitorStatus = Enums.MonitorStatus.Down,
            IncidentCause = cause,
            StatusCode = statusCode,
            TargetUrl = targetUrl,
            HttpMethod = httpMethod,
            ConsecutiveFailures = consecutiveFailures,
            ProjectName = projectName,
            EnvironmentName = environmentName
        };

    /// <summary>
    /// Always records MonitorStatus.Up. The duration is optional, so consumers must handle a null
    /// IncidentDurationSeconds.
    /// </summary>
    public static MonitoringLifecycleEvent IncidentResolved(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName,
        long? durationSeconds = null, string? targetUrl = null,
        string? httpMethod = null,
        string? projectName = null, string? environmentName = null)
        => new("monitor.incident_resolved")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName,
            MonitorStatus = Enums.MonitorStatus.Up,
            IncidentDurationSeconds = durationSeconds,
            TargetUrl = targetUrl,
            HttpMethod = httpMethod,
            ProjectName = projectName,
            EnvironmentName = environmentName
        };

    /// <summary>
    /// Sets no MonitorStatus, so that property stays null on latency events; only the measured
    /// response time is carried.
    /// </summary>
    public static MonitoringLifecycleEvent LatencyThreshold(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName, long responseTimeMs)
        => new("monitor.latency_threshold")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName,
            ResponseTimeMs = responseTimeMs
        };

    /// <summary>
    /// Error and warning counts default to 0, so DriftErrorCount and DriftWarningCount are never
    /// null on events from this factory. A drift list longer than the cap is copied into a new list
    /// of its first five items: 8 items gives items 0 to 4. A list of five or fewer, or null, is
    /// stored as the same reference.
    /// </summary>
    public static MonitoringLifecycleEvent SchemaDriftDetected(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName, int driftCount,
        string? targetUrl = null, string? httpMethod = null,
        int errorCount = 0, int warningCount = 0,
        IReadOnlyList<MonitoringDriftItemSummary>? driftItems = null,
        string? projectName = null, string? environmentName = null)
        => new("monitor.schema_drift_detected")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName,
            DriftCount = driftCount,
            TargetUrl = targetUrl,
            HttpMethod = httpMethod,
            DriftErrorCount = errorCount,
            DriftWarningCount = warningCount,
            DriftItems = driftItems is { Count: > MaxDriftItemSummaries }
                ? driftItems.Take(MaxDriftItemSummaries).ToList()
                : driftItems,
            ProjectName = projectName,
            EnvironmentName = environmentName
        };

    /// <summary>
    /// Like IncidentResolved it fixes MonitorStatus.Up, but it carries no duration, URL or method.
    /// </summary>
    public static MonitoringLifecycleEvent Recovered(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName,
        string? projectName = null, string? environmentName = null)
        => new("monitor.recovered")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName,
            MonitorStatus = Enums.MonitorStatus.Up,
            ProjectName = projectName,
            EnvironmentName = environmentName
        };

    /// <summary>
    /// Relates the event to a specification rather than a monitor, using the literal type name
    /// "ApiSpecification" and the spec's id. It copies the spec name into MonitorName as well as
    /// SpecName, and never sets MonitorPublicId.
    /// </summary>
    public static MonitoringLifecycleEvent NewEndpointsDetected(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        int newEndpointCount, string specName, string versionLabel,
        Guid specPublicId, Guid versionPublicId)
        => new("monitor.new_endpoints_detected")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "ApiSpecification",
            MonitorName = specName,
            NewEndpointCount = newEndpointCount,
            SpecName = specName,
            VersionLabel = versionLabel,
            SpecPublicId = specPublicId,
            VersionPublicId = versionPublicId
        };

    /// <summary>
    /// Carries only the identity fields and the monitor name; status, URL and counts all stay null.
    /// </summary>
    public static MonitoringLifecycleEvent EndpointOrphaned(
        long organizationId, long projectId, long actorUserId, string actorUserName,
        Guid monitorPublicId, string monitorName)
        => new("monitor.endpoint_orphaned")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = monitorPublicId,
            RelatedEntityType = nameof(Domain.Entities.Monitor),
            MonitorPublicId = monitorPublicId,
            MonitorName = monitorName
        };
}

/// <summary>
/// One drift finding as plain strings. Expected and actual values are nullable, so a change can
/// leave out either side.
/// </summary>
public record MonitoringDriftItemSummary(
    string Path,
    string ChangeType,
    string Severity,
    string? ExpectedValue,
    string? ActualValue);
