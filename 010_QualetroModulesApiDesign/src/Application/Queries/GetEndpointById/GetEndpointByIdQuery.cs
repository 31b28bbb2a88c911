/*
 * Query for one endpoint's detail within a spec, also carrying the requesting user's ID.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetEndpointById;

/// <summary>
/// Requires specs:read and Viewer project access, the same as the doc settings query.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEndpointByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    long UserId
) : IQuery<EndpointDetailDto>, IProjectScoped;
