using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetSpecEndpointsForMonitoring;

/// <summary>List endpoints of an API spec, optionally pinned to a spec version.</summary>
[RequirePermission("monitoring:write"), RequireProjectAccess]
public record GetSpecEndpointsForMonitoringQuery(long OrganizationId, Guid ProjectPublicId, Guid SpecPublicId, Guid? SpecVersionPublicId = null)
    : IQuery<IReadOnlyList<SpecEndpointForMonitoringDto>>, IProjectScoped;
