/*
 * Requests an organization's platform health as an OrgPlatformHealthDto, keyed only by
 * OrganizationId and gated by RequireOrgMembership.
 */
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GetOrgPlatformHealth;

[RequireOrgMembership]
public record GetOrgPlatformHealthQuery(long OrganizationId)
    : IQuery<OrgPlatformHealthDto>;
