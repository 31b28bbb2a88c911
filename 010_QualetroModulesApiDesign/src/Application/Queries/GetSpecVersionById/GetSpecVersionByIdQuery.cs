/*
 * Query message fetching one version of a spec by its public id. It carries a user id and no
 * organization id, and returns SpecVersionDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersionById;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSpecVersionByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long UserId
) : IQuery<SpecVersionDetailDto>, IProjectScoped;
