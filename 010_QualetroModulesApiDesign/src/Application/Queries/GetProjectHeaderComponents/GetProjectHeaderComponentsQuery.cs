/*
 * Requests the header component list of one organization's project, marked for specs:read and
 * Viewer access.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderComponents;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectHeaderComponentsQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<HeaderComponentListDto>, IProjectScoped;
