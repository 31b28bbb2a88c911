/*
 * Requests usage counts for the parameter components of one spec, scoped by organization and
 * project, and is answered with a ComponentUsageCountsDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentUsageCounts;

/// <summary>
/// Unlike the single-component usage query, VersionPublicId has no default here, so callers must
/// pass it, even if the value is null.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetParameterComponentUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId)
    : IQuery<ComponentUsageCountsDto>, IProjectScoped;
