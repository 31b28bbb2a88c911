/*
 * Declares a query that lists the branches of one spec version and has the same membership and
 * viewer-access requirements.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetBranches;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetBranchesQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long UserId
) : IQuery<BranchListDto>, IProjectScoped;

/// <summary>
/// The items reuse the branch record from the create-branch command, so the two stay in one shape.
/// </summary>
public record BranchListDto(
    List<Commands.CreateBranch.BranchDto> Items,
    int TotalCount
);
