using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderComponentUsage;

/// <summary>
/// Query to get usage information for a header component in a specification.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderComponentUsageQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderComponentPublicId,
    long UserId,
    Guid? VersionPublicId = null) : IQuery<ComponentUsageDto>, IProjectScoped;
