using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.DeletePersona;

/// <summary>
/// Same checks as deleting a scan profile: security:write and the Admin role. Returns no result
/// payload.
/// </summary>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeletePersonaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid PersonaPublicId,
    long DeletedByUserId
) : ICommand, IProjectScoped;
