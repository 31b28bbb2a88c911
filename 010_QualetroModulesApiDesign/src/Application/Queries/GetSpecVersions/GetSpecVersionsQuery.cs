/*
 * Query message for a page of one spec's versions in a project, answered with SpecVersionListDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSpecVersions;

/// <summary>
/// Skip defaults to 0 and Take to 50, so a caller that omits both skips nothing and asks for 50
/// versions.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSpecVersionsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long UserId,
    int Skip = 0,
    int Take = 50
) : IQuery<SpecVersionListDto>, IProjectScoped;
