/*
 * Asks for one organization's custom roles as a read-only list of CustomRoleDto, keyed by the
 * numeric organization identifier.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetCustomRoles;

[RequireOrgMembership]
public record GetCustomRolesQuery(
    long OrganizationId
) : IQuery<IReadOnlyList<CustomRoleDto>>;
