/*
 * Fetches one doc's detail by organization and doc public ids plus the caller's user id, tagged
 * for org membership.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrganizationDocById;

[RequireOrgMembership]
public record GetOrganizationDocByIdQuery(
    Guid OrganizationPublicId,
    Guid DocPublicId,
    long UserId
) : IQuery<OrganizationDocDetailDto>;
