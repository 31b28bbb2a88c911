/*
 * Requests a project's header exclusion list, keyed by project and user id rather than
 * organization id.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderExclusions;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectHeaderExclusionsQuery(Guid ProjectPublicId, long UserId) : IQuery<HeaderExclusionListDto>, IProjectScoped;
