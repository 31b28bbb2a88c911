/*
 * Declares the query for one branch of a spec, which requires organization membership and viewer
 * access to the project, along with the detail record the query returns.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetBranchDetail;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetBranchDetailQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    long UserId
) : IQuery<BranchDetailDto>, IProjectScoped;

/// <summary>
/// CreatedBy is nullable, so a branch can have no creator id.
/// </summary>
public record BranchDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string Status,
    DateTime CreatedAt,
    Guid? CreatedBy,
    int EndpointsOnBranch,
    int SchemasOnBranch,
    int FoldersOnBranch
);
