/*
 * Request for an organization's mock server defaults, marked with the org:manage-governance
 * permission and typed to yield OrgMockServerDefaultsDto.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.GetOrgMockServerDefaults;

[RequirePermission("org:manage-governance")]
public record GetOrgMockServerDefaultsQuery(long OrganizationId) : IQuery<OrgMockServerDefaultsDto>;
