/*
 * Requests one header component of a project by public id, returning a detail DTO; marked for
 * specs:read and Viewer project access.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderComponentById;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectHeaderComponentByIdQuery(long OrganizationId, Guid ProjectPublicId, Guid HeaderComponentPublicId) : IQuery<HeaderComponentDetailDto>, IProjectScoped;
