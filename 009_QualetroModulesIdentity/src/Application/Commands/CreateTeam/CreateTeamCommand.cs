using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.CreateTeam;

/// <summary>
/// Creates a team inside an organization.
/// </summary>
[RequirePermission("org:manage-teams")]
[RequireOrgContextMatch]
public record CreateTeamCommand(
    Guid OrganizationPublicId,
    string Name,
    string? Description,
    long UserId
) : ICommand<TeamDto>, IOrgContextScoped;
