/*
 * Describes a request to change a snippet's name, content and description within one documentation
 * version, with the snippet DTO as its result type.
 */
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdateDocSnippet;

/// <summary>
/// Only ExpectedRowVersion is optional and defaults to null; every other field must be supplied.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocSnippetCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid SnippetPublicId,
    string Name,
    string Content,
    string Description,
    long ModifiedByUserId,
    byte[]? ExpectedRowVersion = null) : ICommand<DocSnippetDto>, IProjectScoped;
