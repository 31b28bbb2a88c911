/*
 * Query record that carries a project id, a documentation id and an organization id, and is
 * answered with a GetPortalUrlResult.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalUrl;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalUrlQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId) : IQuery<GetPortalUrlResult>, IProjectScoped;
