/*
 * Asks for one page's revisions, located by project, documentation, version and page public ids
 * plus an organization id. The result is a read-only list of revision records, and the query
 * carries a docs:read permission attribute and a Viewer project-access attribute.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocPageRevisionsQuery(Guid ProjectPublicId, Guid DocumentationPublicId, Guid VersionPublicId, Guid PagePublicId, long OrganizationId)
    : IQuery<IReadOnlyList<DocPageRevisionDto>>, IProjectScoped;
