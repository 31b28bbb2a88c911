/*
 * Immutable query record carrying the public ids of a project, spec and request body component,
 * plus the caller's user id, answered with a ComponentUsageDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentUsage;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetRequestBodyComponentUsageQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid RequestBodyComponentPublicId,
    long UserId,
    Guid? VersionPublicId = null
) : IQuery<ComponentUsageDto>, IProjectScoped;
