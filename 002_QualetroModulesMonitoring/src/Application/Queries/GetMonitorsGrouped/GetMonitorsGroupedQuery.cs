using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetMonitorsGrouped;

/// <summary>Project monitors as a grouped tree.</summary>
[RequirePermission("monitoring:read"), RequireProjectAccess]
public record GetMonitorsGroupedQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<MonitorGroupedTreeDto>, IProjectScoped;
