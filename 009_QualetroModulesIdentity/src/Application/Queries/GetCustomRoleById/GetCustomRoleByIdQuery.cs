/*
 * Asks for one custom role's detail by its public identifier, scoped by the numeric organization
 * identifier rather than a public one.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetCustomRoleById;

[RequireOrgMembership]
public record GetCustomRoleByIdQuery(
    Guid PublicId,
    long OrganizationId
) : IQuery<CustomRoleDetailDto>;
