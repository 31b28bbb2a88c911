using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentById;

/// <summary>
/// Takes no OrganizationId, unlike the list query, yet is held to the same specs:read permission
/// and Viewer project access.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetRequestBodyComponentByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid RequestBodyComponentPublicId,
    long UserId
) : IQuery<RequestBodyComponentDetailDto>, IProjectScoped;
