using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderTestSuiteFolders;

/// <summary>
///     Command to reorder the subfolders of a test-suite parent scope
///     (a project's root or a folder).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderTestSuiteFoldersCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    // null = the project root; otherwise a folder's PublicId.
    Guid? ParentFolderPublicId,
    IReadOnlyList<Guid> FolderPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
