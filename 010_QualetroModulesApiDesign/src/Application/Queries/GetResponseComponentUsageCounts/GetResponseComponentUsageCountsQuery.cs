/*
 * Defines a read query answered with a ComponentUsageCountsDto, scoped by organization, project,
 * spec and a nullable version.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentUsageCounts;

/// <summary>
/// Unlike the single-component usage query, VersionPublicId here has no default, so callers must
/// pass it, even as null.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetResponseComponentUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId
) : IQuery<ComponentUsageCountsDto>, IProjectScoped;
