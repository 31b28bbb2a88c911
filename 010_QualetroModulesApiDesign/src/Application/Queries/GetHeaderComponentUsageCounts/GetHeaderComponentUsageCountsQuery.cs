using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentUsageCounts;

/// <summary>
/// Query to get API usage counts for all header components in a specification.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderComponentUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId) : IQuery<ComponentUsageCountsDto>, IProjectScoped;
