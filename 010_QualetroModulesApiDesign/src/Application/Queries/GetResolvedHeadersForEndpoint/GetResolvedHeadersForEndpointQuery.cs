/*
 * Query record naming one endpoint inside a project's spec, plus the caller's user id; unlike the
 * per-response header query, it yields a single EndpointResolvedHeadersDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetResolvedHeadersForEndpoint;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetResolvedHeadersForEndpointQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    long UserId
) : IQuery<EndpointResolvedHeadersDto>, IProjectScoped;
