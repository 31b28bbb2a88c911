/*
 * Carries editable settings for an HTTP monitor: target, method, headers, body, timing, expected
 * status, region and schema validation mode, plus nullable ids linking an environment, endpoint
 * and spec version; yields a MonitorDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitor;

/// <summary>
/// Editor access is checked on the monitor's project, found through MonitorPublicId.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(
    resource: ProjectScopedResource.Monitor,
    idProperty: "MonitorPublicId",
    minimumRole: TeamProjectRole.Editor)]
public record UpdateMonitorCommand(
    long OrganizationId,
    Guid MonitorPublicId,
    string Name,
    string TargetUrl,
    string HttpMethod,
    string Headers,
    string RequestBody,
    int IntervalSeconds,
    int TimeoutSeconds,
    Guid? EnvironmentPublicId,
    Guid? EndpointPublicId,
    Guid? SpecVersionPublicId,
    int ExpectedStatusCode,
    string Region,
    string SchemaValidationMode,
    long ModifierUserId
) : ICommand<MonitorDto>;
