/*
 * Query record asking for a ComponentUsageCountsDto for a spec; unlike the single-component usage
 * query, it carries an organization id and VersionPublicId has no default.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetRequestBodyComponentUsageCounts;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetRequestBodyComponentUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId
) : IQuery<ComponentUsageCountsDto>, IProjectScoped;
