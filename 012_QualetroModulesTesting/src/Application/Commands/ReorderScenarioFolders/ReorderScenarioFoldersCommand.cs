using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderScenarioFolders;

/// <summary>
///     Command to reorder the subfolders of a scenario parent scope. Mirrors
///     <see cref="Qualetro.Modules.Testing.Application.Commands.ReorderTestSuiteFolders.ReorderTestSuiteFoldersCommand"/>.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderScenarioFoldersCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    // null = the project root; otherwise a folder's PublicId.
    Guid? ParentFolderPublicId,
    IReadOnlyList<Guid> FolderPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
