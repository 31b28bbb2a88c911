/*
 * Carries a change to one project's settings. Its attributes require the projects:write permission
 * and the Editor role on the project identified by ProjectPublicId.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.UpdateProjectSettings;

[RequirePermission("projects:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateProjectSettingsCommand(
    Guid ProjectPublicId,
    Guid? DefaultEnvironmentPublicId,
    bool EnableMockServer,
    bool EnableApiTesting,
    bool EnableAutoDocumentation,
    string DefaultResponseFormat,
    int RequestTimeoutSeconds,
    long UserId
) : ICommand, IProjectScoped;
