using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.MoveTestSuiteFolder;

/// <summary>
/// Re-parents a <see cref="Domain.Entities.TestSuiteFolder"/> by changing its
/// <c>ParentFolderPublicId</c>. Pass <c>null</c> to drop the folder at project
/// root.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record MoveTestSuiteFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FolderPublicId,
    Guid? NewParentFolderPublicId,
    long ModifierUserId)
    : ICommand, IProjectScoped;
