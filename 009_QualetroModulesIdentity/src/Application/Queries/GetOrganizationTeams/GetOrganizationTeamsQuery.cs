using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationTeams;

/// <summary>
/// Returns all teams in an organisation.
/// Requires org:manage-teams permission.
/// </summary>
[RequirePermission("org:manage-teams")]
public record GetOrganizationTeamsQuery(
    Guid OrganizationPublicId,
    long UserId
) : IQuery<IReadOnlyList<TeamDto>>;
