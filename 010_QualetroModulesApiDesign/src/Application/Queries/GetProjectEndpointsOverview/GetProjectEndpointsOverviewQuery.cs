/*
 * Requests an endpoints overview for a whole project, with no spec id, and is answered with a
 * ProjectEndpointsOverviewDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectEndpointsOverview;

/// <summary>
/// MaxRows takes the value 10000 whenever a caller omits it.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectEndpointsOverviewQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    long UserId,
    int MaxRows = 10000)
    : IQuery<ProjectEndpointsOverviewDto>, IProjectScoped;
