using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitors;

/// <summary>List monitors for a project.</summary>
[RequirePermission("monitoring:read"), RequireProjectAccess]
public record GetMonitorsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    bool? IsEnabled,
    int Skip = 0,
    int Take = 100)
    : IQuery<MonitorListDto>, IProjectScoped;
