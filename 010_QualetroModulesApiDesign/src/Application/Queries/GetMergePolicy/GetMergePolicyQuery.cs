using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetMergePolicy;

/// <summary>
/// Query to fetch the per-spec merge policy.
/// Requires read access to the spec's project.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetMergePolicyQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long UserId
) : IQuery<MergePolicyDto>, IProjectScoped;
