/*
 * Requests one header policy of an organization's project by its public id, returning a detail
 * DTO.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicyById;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectHeaderPolicyByIdQuery(long OrganizationId, Guid ProjectPublicId, Guid HeaderPolicyPublicId) : IQuery<HeaderPolicyDetailDto>, IProjectScoped;
