using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.CompareBranch;

/// <summary>
/// Compares a branch's latest version to its parent branch.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record CompareBranchQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    long UserId
) : IQuery<BranchDiffResultDto>, IProjectScoped;
