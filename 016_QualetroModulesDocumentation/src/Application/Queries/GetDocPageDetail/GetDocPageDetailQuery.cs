/*
 * Requests one page's detail, addressed by project, documentation, version and page public ids
 * plus an organization id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;

/// <summary>
/// Marked as needing project access and the docs-read permission.
/// </summary>
[RequireProjectAccess]
[RequirePermission(Permissions.DocsRead)]
public record GetDocPageDetailQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid PagePublicId,
    long OrganizationId) : IQuery<DocPageDetailDto>, IProjectScoped;
