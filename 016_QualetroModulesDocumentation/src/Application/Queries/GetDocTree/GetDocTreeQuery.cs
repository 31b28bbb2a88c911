/*
 * Query that returns a DocTreeResponse for one project, documentation and version, tagged with
 * docs:read permission and Viewer project access.
 */
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocTreeQuery(Guid ProjectPublicId,Guid DocumentationPublicId,Guid VersionPublicId,long OrganizationId):IQuery<DocTreeResponse>,IProjectScoped;
