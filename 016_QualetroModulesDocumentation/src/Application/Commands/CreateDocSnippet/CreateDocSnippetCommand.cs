using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocSnippet;

/// <summary>
/// Both attributes must be met: the caller needs the docs:write permission and at least Editor
/// access to the project named by ProjectPublicId.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateDocSnippetCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    string Name,
    string Content,
    string? Description,
    long CreatedByUserId) : ICommand<CreateDocSnippetResult>, IProjectScoped;
