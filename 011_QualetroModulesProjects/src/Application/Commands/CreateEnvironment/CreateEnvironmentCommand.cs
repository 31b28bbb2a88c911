using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.CreateEnvironment;

/// <summary>
/// Requires both the projects:write permission and at least Editor role on the project identified
/// through IProjectScoped.
/// </summary>
[RequirePermission("projects:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateEnvironmentCommand(
    Guid ProjectPublicId,
    string Name,
    EnvironmentType Type,
    string BaseUrl,
    long UserId,
    bool FreezesVersion = false,
    bool IsDocsSource = false,
    bool IsMockSource = false) : ICommand<EnvironmentDto>, IProjectScoped;
