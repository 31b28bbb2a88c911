/*
 * Describes a request to delete one snippet, located through project, documentation and version
 * public ids, with the deleting user's id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.DeleteDocSnippet;

[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteDocSnippetCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SnippetPublicId,
    long DeletedByUserId
) : ICommand, IProjectScoped;
