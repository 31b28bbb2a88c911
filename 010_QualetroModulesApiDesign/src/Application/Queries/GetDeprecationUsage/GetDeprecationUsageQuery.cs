/*
 * Asks for usage figures on one entity within a spec and project, answered as a single
 * DeprecationUsageDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;

/// <summary>
/// DaysBack defaults to 30 when the caller omits it, and EntityType is an unvalidated string.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDeprecationUsageQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EntityPublicId,
    string EntityType,
    int DaysBack = 30) : IQuery<DeprecationUsageDto>, IProjectScoped;
