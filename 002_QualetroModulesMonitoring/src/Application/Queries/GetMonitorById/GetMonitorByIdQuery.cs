using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitorById;

/// <summary>
/// Full detail for one monitor. Scoped by the monitor's own PublicId rather than a project id,
/// so project access is resolved through the monitor via [RequireProjectAccessVia].
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, "MonitorPublicId", TeamProjectRole.Viewer)]
public record GetMonitorByIdQuery(
    long OrganizationId,
    Guid MonitorPublicId) : IQuery<MonitorDetailDto>;
