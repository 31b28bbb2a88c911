/*
 * Asks for a documentation version's pages, located by project, documentation and version public
 * ids plus an organization id. It is answered with GetDocPagesResult and carries the same
 * docs:read and Viewer attributes.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPages;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocPagesQuery(Guid ProjectPublicId, Guid DocumentationPublicId, Guid VersionPublicId, long OrganizationId)
    : IQuery<GetDocPagesResult>, IProjectScoped;
