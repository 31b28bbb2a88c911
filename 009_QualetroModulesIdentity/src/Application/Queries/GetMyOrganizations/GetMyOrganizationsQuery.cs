/*
 * Query listing organizations with their roles for a given user id, tagged as needing an
 * authenticated user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Application.Queries.GetMyOrganizations;

[RequireAuthenticatedUser]
public record GetMyOrganizationsQuery(long UserId) : IQuery<IReadOnlyList<OrganizationWithRoleDto>>;
