using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalBuild;

/// <summary>
/// Needs the portal-management permission plus any access to the project; TeamProjectRole.Viewer, the lowest role,
/// is the minimum team role.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalBuildQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid BuildPublicId,
    long OrganizationId) : IQuery<PortalBuildDetailDto>, IProjectScoped;
