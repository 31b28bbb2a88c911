using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitorChecks;

/// <summary>
/// Paginated list of recent check runs for one monitor.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccessVia(ProjectScopedResource.Monitor, "MonitorPublicId", TeamProjectRole.Viewer)]
public record GetMonitorChecksQuery(
    long OrganizationId,
    Guid MonitorPublicId,
    DateTime? From,
    DateTime? To,
    bool? OnlyErrors,
    int Skip = 0,
    int Take = 50) : IQuery<MonitorCheckListDto>;
