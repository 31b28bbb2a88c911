using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderExclusions;

/// <summary>
/// Query to get response header exclusions with computed MissingInIntended status.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderExclusionsQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponsePublicId,
    long UserId) : IQuery<HeaderExclusionListDto>, IProjectScoped;
