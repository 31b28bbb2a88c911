using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Security.Contracts.Dtos;

namespace Qualetro.Modules.Security.Application.Commands.UpdatePersona;

/// <summary>
/// Command to update an existing Persona.
/// </summary>
/// <param name="OrganizationId">The numeric organization ID.</param>
/// <param name="ProjectPublicId">Public Guid of the parent SecurityProject.</param>
/// <param name="PersonaPublicId">Public Guid of the Persona to update.</param>
/// <param name="Name">Updated human-readable name.</param>
/// <param name="Description">Updated description.</param>
/// <param name="AuthConfigJson">Updated JSON string describing auth headers and tokens.</param>
/// <param name="ModifierUserId">Numeric ID of the updating user.</param>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdatePersonaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid PersonaPublicId,
    string Name,
    string? Description,
    string AuthConfigJson,
    long ModifierUserId) : ICommand<SecurityPersonaDto>, IProjectScoped;
