/*
 * Carries what deleting a test suite folder needs; the project is checked directly from
 * ProjectPublicId.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteTestSuiteFolder;

/// <summary>
/// Requires the tests:write permission and the Editor role on that project.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteTestSuiteFolderCommand(long OrganizationId, Guid ProjectPublicId, Guid FolderPublicId, long ModifierUserId) : ICommand, IProjectScoped;
