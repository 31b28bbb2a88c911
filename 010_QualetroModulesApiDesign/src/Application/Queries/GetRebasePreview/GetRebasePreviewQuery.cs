using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetRebasePreview;

/// <summary>
/// Asks for organization membership rather than a named permission, plus Viewer access to the
/// project.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetRebasePreviewQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    long UserId
) : IQuery<RebasePreviewDto>, IProjectScoped;

/// <summary>
/// ConflictCount travels beside Conflicts, so both must be filled in agreement.
/// </summary>
public record RebasePreviewDto(
    Guid BranchId,
    string BranchName,
    int BehindCount,
    int ConflictCount,
    List<RebasePlanItemDto> MainAdded,
    List<RebasePlanItemDto> Refresh,
    List<RebasePlanItemDto> MainDeleted,
    List<RebaseConflictDto> Conflicts);

/// <summary>
/// EntityType and Name are both plain strings.
/// </summary>
public record RebasePlanItemDto(string EntityType, string Name);
