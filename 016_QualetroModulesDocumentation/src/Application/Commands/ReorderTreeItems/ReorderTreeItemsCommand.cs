using MediatR;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.ReorderTreeItems
{
    /// <summary>
    /// Reorders items (folders and pages) within a given parent scope.
    /// </summary>
    [RequirePermission("docs:write")]
    [RequireProjectAccess(TeamProjectRole.Editor)]
    public record ReorderTreeItemsCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        Guid VersionPublicId,
        Guid? ParentFolderPublicId,
        IReadOnlyList<Guid> ItemPublicIds,
        long ModifierUserId) : ICommand, IProjectScoped;
}
