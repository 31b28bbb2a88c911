/*
 * Requests a schemas overview for a project, with organization and user ids and a MaxRows that is
 * 10000 when a caller omits it.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectSchemasOverview;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectSchemasOverviewQuery(
        long OrganizationId,
        Guid ProjectPublicId,
        long UserId,
        int MaxRows = 10000
    ) : IQuery<ProjectSchemasOverviewDto>, IProjectScoped;
