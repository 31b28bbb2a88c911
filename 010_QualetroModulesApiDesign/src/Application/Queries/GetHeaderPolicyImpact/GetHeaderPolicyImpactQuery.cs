using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicyImpact;

/// <summary>
/// Query to get the impact of a header policy on API operations.
/// </summary>
[RequirePermission(new[] { "specs:read" })]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderPolicyImpactQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid HeaderPolicyPublicId,
    long UserId
) : IQuery<Contracts.Dtos.HeaderPolicyImpactDto>, IProjectScoped;
