/*
 * Query record that names a snippet within one documentation version and is answered with a list
 * of SnippetUsageDto entries, each giving a page's id, title and slug.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using RequirePermissionAttribute = Qualetro.Shared.Authorization.RequirePermissionAttribute;

namespace Qualetro.Modules.Documentation.Application.Queries.GetSnippetUsages;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSnippetUsagesQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SnippetPublicId) : IQuery<List<SnippetUsageDto>>, IProjectScoped;

public record SnippetUsageDto(Guid PageId, string Title, string Slug);
