/*
 * Describes a request to delete one page, located through project, documentation and version
 * public ids, with the deleting user's id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.DeleteDocPage;

[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteDocPageCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid PagePublicId,
    long DeletedByUserId
) : ICommand, IProjectScoped;
