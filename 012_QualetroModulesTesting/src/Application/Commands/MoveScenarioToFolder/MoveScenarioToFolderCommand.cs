using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.MoveScenarioToFolder;

/// <summary>
/// Re-parents a <see cref="Domain.Entities.Scenario"/> between folders, or to the
/// root when <paramref name="FolderPublicId"/> is null.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record MoveScenarioToFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ScenarioPublicId,
    Guid? FolderPublicId,
    long ModifierUserId)
    : ICommand, IProjectScoped;
