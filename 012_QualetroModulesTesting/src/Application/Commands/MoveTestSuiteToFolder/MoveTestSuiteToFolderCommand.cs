using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.MoveTestSuiteToFolder;

/// <summary>
/// Re-parents a <see cref="Domain.Entities.TestSuite"/> between
/// <see cref="Domain.Entities.TestSuiteFolder"/> rows (or to project root when
/// <paramref name="FolderPublicId"/> is null).
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record MoveTestSuiteToFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SuitePublicId,
    Guid? FolderPublicId,
    long ModifierUserId)
    : ICommand, IProjectScoped;
