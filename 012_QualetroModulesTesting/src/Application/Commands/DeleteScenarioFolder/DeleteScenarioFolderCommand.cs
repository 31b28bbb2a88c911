using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteScenarioFolder;

/// <summary>
/// Deletes a scenario folder. Requires project Owner access and <c>tests:write</c> permission.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Admin)]
[RequirePermission("tests:write")]
public record DeleteScenarioFolderCommand(long OrganizationId, Guid ProjectPublicId, Guid FolderPublicId, long ModifierUserId) : ICommand, IProjectScoped;
