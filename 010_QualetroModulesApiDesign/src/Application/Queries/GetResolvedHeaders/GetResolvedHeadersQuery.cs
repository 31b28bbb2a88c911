/*
 * Query record naming one response inside a project's spec, plus the caller's user id; it is
 * answered with a List of ResolvedHeaderDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetResolvedHeaders;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetResolvedHeadersQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponsePublicId,
    long UserId
) : IQuery<List<ResolvedHeaderDto>>, IProjectScoped;
