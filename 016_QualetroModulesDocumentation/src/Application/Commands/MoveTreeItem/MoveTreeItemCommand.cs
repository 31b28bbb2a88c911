using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.MoveTreeItem;

// Role tier is `Member` (not `Admin`) — moving an item in the tree is part
// of normal authoring, not administrative housekeeping.
[RequirePermission("docs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MoveTreeItemCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    Guid TreeItemPublicId,
    // Null = move to root.
    Guid? TargetFolderPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
