using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteFolder;

/// <summary>
/// Command to delete a folder.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid FolderPublicId,
    long ModifierUserId)
    : ICommand, IProjectScoped;
