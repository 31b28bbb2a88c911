using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateScenarioFolder;

/// <summary>
/// Renames or re-icons a scenario folder. Name and icon are both required.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateScenarioFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FolderPublicId,
    string Name,
    string Icon,
    long ModifierUserId)
    : ICommand<ScenarioFolderDto>, IProjectScoped;
