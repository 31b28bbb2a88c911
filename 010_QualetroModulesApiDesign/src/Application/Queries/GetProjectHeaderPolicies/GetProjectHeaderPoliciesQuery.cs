/*
 * Requests the header policy list of one organization's project, marked for specs:read and Viewer
 * access.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectHeaderPolicies;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectHeaderPoliciesQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<HeaderPolicyListDto>, IProjectScoped;
