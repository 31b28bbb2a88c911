using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.TestPersona;

/// <summary>
/// Asks only for security:read, yet still requires the Admin role. ProbePath is the endpoint probed
/// as this persona within the given environment.
/// </summary>
[RequirePermission("security:read")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record TestPersonaCommand(
    long   OrganizationId,
    Guid   ProjectPublicId,
    Guid   PersonaPublicId,
    Guid   EnvironmentPublicId,
    string ProbePath
) : ICommand<PersonaTestResultDto>, IProjectScoped;
