using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ClassifyVersionChanges;

/// <summary>
/// Classifies diffs as breaking/non-breaking/semantic.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ClassifyVersionChangesQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? SourceVersionId,
    Guid TargetVersionId,
    long UserId
) : IQuery<VersionComparisonResultDto>, IProjectScoped;
