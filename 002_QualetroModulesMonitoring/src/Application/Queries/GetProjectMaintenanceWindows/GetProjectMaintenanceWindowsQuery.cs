using MediatR;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetProjectMaintenanceWindows;

/// <summary>Project-scoped maintenance windows; ActiveOnly lists only currently in-window.</summary>
[RequirePermission("monitoring:read"), RequireProjectAccess]
public record GetProjectMaintenanceWindowsQuery(long OrganizationId, Guid ProjectPublicId, bool ActiveOnly = false)
    : IQuery<List<MaintenanceWindowDto>>, IProjectScoped;
