using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestSuiteFolder;

/// <summary>
/// Mutates a test suite folder's name and icon. Project-scoped auth from the
/// containing project. Requires at least Member-level TeamProject role.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateTestSuiteFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FolderPublicId,
    string Name,
    string? Icon,
    long ModifierUserId) : ICommand<TestSuiteFolderDto>, IProjectScoped;
