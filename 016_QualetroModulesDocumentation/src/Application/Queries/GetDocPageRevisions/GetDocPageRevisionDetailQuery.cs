/*
 * Requests one page revision as a DocPageRevisionDetailDto, addressed by project, documentation,
 * version, page and revision public ids within an organization.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;

/// <summary>
/// Carries the same access and docs-read permission markers as the page-detail query.
/// </summary>
[RequireProjectAccess]
[RequirePermission(Permissions.DocsRead)]
public record GetDocPageRevisionDetailQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid PagePublicId,
    Guid RevisionPublicId,
    long OrganizationId) : IQuery<DocPageRevisionDetailDto>, IProjectScoped;
