/*
 * Immutable request to create a named scenario folder with an icon inside a project, answered with
 * a ScenarioFolderDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateScenarioFolder;

/// <summary>
/// ParentFolderPublicId may be null, in which case no parent folder is given.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateScenarioFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string Icon,
    Guid? ParentFolderPublicId,
    long CreatorUserId
) : ICommand<ScenarioFolderDto>, IProjectScoped;
