using MediatR;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitorMaintenanceWindows;

/// <summary>Maintenance windows that cover the given monitor.</summary>
[RequirePermission("monitoring:read"), RequireProjectAccessVia(ProjectScopedResource.Monitor, idProperty: "MonitorPublicId")]
public record GetMonitorMaintenanceWindowsQuery(long OrganizationId, Guid MonitorPublicId) : IQuery<List<MaintenanceWindowDto>>;
