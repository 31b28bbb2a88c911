using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.Monitoring.Domain.Events;
using Qualetro.Modules.Security.Domain.Events;
using Qualetro.Modules.Testing.Domain.Events;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Maps a lifecycle event to an in-app deep link + CTA label. Lives at the
/// notifications bridge layer to keep the producing modules (Testing,
/// Monitoring, ApiDesign, Security) free of UI-route knowledge
/// — each module emits only a stable <c>LifecycleEventType</c> + entity ids.
/// Unknown types return null path and no CTA.
/// </summary>
public static class NotificationDeepLinks
{
    /// <summary>App-relative path (leading slash) or null when the type has no deep link.</summary>
    public static string? ResolvePath(LifecycleEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // Each arm needs both the type and the matching event class; a known type arriving on
        // another event class, or a design event with an empty spec id, falls through to null.
        return evt.LifecycleEventType switch
        {
            LifecycleEventTypes.TestRunPassed
            or LifecycleEventTypes.TestRunFailed
            or LifecycleEventTypes.TestRunError
            or LifecycleEventTypes.TestRunCompleted
                when evt is TestRunLifecycleEvent t =>
                    $"/test-runner?project={t.ProjectPublicId}&suite={t.TestSuitePublicId}&run={t.TestRunPublicId}",

            LifecycleEventTypes.MonitorCheckFailed
            or LifecycleEventTypes.MonitorIncidentOpened
            or LifecycleEventTypes.MonitorIncidentResolved
            or LifecycleEventTypes.MonitorLatencyThreshold
            or LifecycleEventTypes.MonitorEndpointOrphaned
            or LifecycleEventTypes.MonitorSchemaDriftDetected
            or LifecycleEventTypes.MonitorRecovered
                when evt is MonitoringLifecycleEvent m =>
                    $"/monitoring/monitors/{m.MonitorPublicId}",

            LifecycleEventTypes.MonitorNewEndpointsDetected
                when evt is MonitoringLifecycleEvent m =>
                    $"/monitoring?generate=true&specId={m.SpecPublicId}&versionId={m.VersionPublicId}",

            LifecycleEventTypes.SecurityScanCompleted
                when evt is SecurityLifecycleEvent s =>
                    $"/security/scan-runs/{s.ScanRunPublicId}",

            LifecycleEventTypes.SecurityFindingNew or LifecycleEventTypes.SecurityFindingReopened
                when evt is SecurityLifecycleEvent s =>
                    $"/security/findings?finding={s.FindingPublicId}",

            LifecycleEventTypes.SpecDeprecated
            or LifecycleEventTypes.VersionCreated
            or LifecycleEventTypes.SpecPublished
            or LifecycleEventTypes.SchemaCreated
            or LifecycleEventTypes.SchemaUpdated
            or LifecycleEventTypes.SchemaDeleted
            or LifecycleEventTypes.BreakingChangeDetected
            or LifecycleEventTypes.VersionStatusChanged
            or LifecycleEventTypes.EndpointCreated
            or LifecycleEventTypes.EndpointUpdated
            or LifecycleEventTypes.EndpointDeleted
            or LifecycleEventTypes.StyleGuideViolationsFound
            or LifecycleEventTypes.StyleGuidePublishBlocked
                when evt is ApiDesignLifecycleEvent a && a.SpecPublicId != Guid.Empty
                => BuildApiDesignPath(a),

            _ => null,
        };
    }

    private static string BuildApiDesignPath(ApiDesignLifecycleEvent a)
    {
        // An empty project id counts the same as a missing one, so both take the catalog fallback.
        var project = a.ProjectPublicId is { } p && p != Guid.Empty ? p : Guid.Empty;
        if (project == Guid.Empty)
        {
            // Without a project the builder URL can't carry the id; fall back
            // to the spec's API Catalog page.
            return $"/api-catalog/specs/{a.SpecPublicId}";
        }

        // Example: project A, spec S, version V and an EndpointUpdated event with related id E
        // give "/api-design?project=A&spec=S&version=V&endpoint=E".
        var path = $"/api-design?project={project}&spec={a.SpecPublicId}";

        if (a.VersionPublicId is { } v && v != Guid.Empty)
        {
            path += $"&version={v}";
        }

        // Endpoint/schema events also carry the entity id; land on the
        // matching tab instead of the generic builder.
        var kind = ((LifecycleEvent)a).LifecycleEventType switch
        {
            LifecycleEventTypes.EndpointCreated or LifecycleEventTypes.EndpointUpdated => "endpoint",
            LifecycleEventTypes.SchemaCreated or LifecycleEventTypes.SchemaUpdated => "schema",
            _ => null,
        };
        // Delete events get no tab parameter, since the entity they would point at is gone; an
        // empty related id also adds nothing.
        if (kind is not null
            && ((LifecycleEvent)a).RelatedEntityId is { } id
            && id != Guid.Empty)
        {
            path += $"&{kind}={id}";
        }

        return path;
    }

    /// <summary>Button label matched to the destination, or null when there is no deep link.</summary>
    public static string? ResolveActionText(LifecycleEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // The label is only given when a path exists, so a button never appears without a link and
        // the two calls always agree on null.
        if (ResolvePath(evt) is null)
        {
            return null;
        }

        // Arm order matters: the new-endpoints case must come before the "monitor." prefix check,
        // or it would read "View monitor" while linking to the generate page.
        return evt.LifecycleEventType switch
        {
            LifecycleEventTypes.TestRunPassed or LifecycleEventTypes.TestRunFailed
                or LifecycleEventTypes.TestRunError or LifecycleEventTypes.TestRunCompleted
                    => "View test run",

            LifecycleEventTypes.MonitorNewEndpointsDetected => "Generate monitors",

            _ when evt.LifecycleEventType.StartsWith("monitor.", StringComparison.Ordinal)
                => "View monitor",

            LifecycleEventTypes.SecurityScanCompleted => "View scan run",

            LifecycleEventTypes.SecurityFindingNew or LifecycleEventTypes.SecurityFindingReopened
                => "View finding",

            LifecycleEventTypes.EndpointCreated or LifecycleEventTypes.EndpointUpdated => "View endpoint",

            LifecycleEventTypes.SchemaCreated or LifecycleEventTypes.SchemaUpdated => "View schema",

            _ => "View spec",
        };
    }
}
