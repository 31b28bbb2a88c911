/*
 * Declares a query that lists a documentation portal's deployments as one record per deployed
 * version, carrying its page count, file size and deployment time.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalDeployments;

/// <summary>
/// Callers need the docs:manage-portal permission and project access at the Viewer role.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalDeploymentsQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId) : IQuery<List<PortalDeploymentDto>>, IProjectScoped;

public record PortalDeploymentDto(
    Guid VersionPublicId,
    int VersionNumber,
    bool IsDefault,
    DateTime DeployedAt,
    int PageCount,
    long FileSizeBytes);
