/*
 * Command record carrying a requested order for the folders under one parent folder in a spec
 * version; the parent folder id is nullable.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReorderFolders;

[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderFoldersCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid? ParentFolderPublicId,
    IReadOnlyList<Guid> FolderPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
