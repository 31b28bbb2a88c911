/*
 * A query record fetching several endpoints of one spec in a single request, returning a list of
 * EndpointDetailDto for the requesting user.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointsByIds;

/// <summary>
/// All requested endpoints share one organization, project and spec, so one permission and
/// project-role check covers the whole array.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEndpointsByIdsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid[] EndpointPublicIds,
    long UserId) : IQuery<List<EndpointDetailDto>>, IProjectScoped;
