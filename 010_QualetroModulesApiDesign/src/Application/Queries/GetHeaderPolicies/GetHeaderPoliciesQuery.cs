using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderPolicies;

/// <summary>
/// Query to fetch all header policies for a spec.
/// </summary>
[RequirePermission(new[] { "specs:read" })]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetHeaderPoliciesQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long UserId
) : IQuery<Contracts.Dtos.HeaderPolicyListDto>, IProjectScoped;
