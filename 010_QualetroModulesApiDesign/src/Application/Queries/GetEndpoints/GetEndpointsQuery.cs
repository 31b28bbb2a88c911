/*
 * A query record listing a spec's endpoints as an EndpointListDto, carrying the requesting user's
 * ID and an optional branch ID.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetEndpoints;

/// <summary>
/// VersionPublicId has no default, so callers must pass it explicitly, even as null, while
/// BranchPublicId may be omitted.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetEndpointsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId,
    Guid? BranchPublicId = null) : IQuery<EndpointListDto>, IProjectScoped;
