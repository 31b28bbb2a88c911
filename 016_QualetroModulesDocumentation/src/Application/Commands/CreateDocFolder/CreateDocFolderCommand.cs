using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CreateDocFolder;

/// <summary>
/// Needs the docs:write permission and at least Editor access on the project. IsSection
/// defaults to false and Slug may be null, so callers can omit both.
/// </summary>
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateDocFolderCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    string Name,
    string Icon,
    string Description,
    Guid? ParentFolderPublicId,
    long CreatedByUserId,
    bool IsSection = false,
    string? Slug = null) : ICommand<CreateDocFolderResult>, IProjectScoped;

public record CreateDocFolderResult(Guid Id, string Slug);
