/*
 * Defines a read query asking for the usage of one response component within a spec, answered with
 * a ComponentUsageDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetResponseComponentUsage;

/// <summary>
/// The attributes demand the specs:read permission and the Viewer project role; VersionPublicId may
/// be omitted because it is optional and so must come last.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetResponseComponentUsageQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseComponentPublicId,
    long UserId,
    Guid? VersionPublicId = null
) : IQuery<ComponentUsageDto>, IProjectScoped;
