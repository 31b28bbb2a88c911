/*
 * Asks for one user's dashboard preferences within one organization, both given as numeric
 * identifiers, answered as a DashboardPreferencesDto.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetDashboardPreferences;

[RequireAuthenticatedUser]
public record GetDashboardPreferencesQuery(
    long UserId,
    long OrganizationId
) : IQuery<DashboardPreferencesDto>;
