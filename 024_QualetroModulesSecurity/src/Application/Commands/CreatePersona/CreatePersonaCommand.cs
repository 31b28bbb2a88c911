using MediatR;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.CreatePersona;

/// <summary>
/// Creates a SecurityPersona for a project. Requires security:write permission and at least
/// Editor access to the project.
/// </summary>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreatePersonaCommand(
    // Required by pipeline behaviors (tenant isolation + IProjectScoped filter)
    long OrganizationId,
    Guid ProjectPublicId,
    // Command payload
    string Name,
    string? Description,
    string AuthConfigJson,
    long CreatorUserId
) : ICommand<SecurityPersonaDto>, IProjectScoped;
