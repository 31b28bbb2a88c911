using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;

/// <summary>
/// Returns agent-friendly flags and metadata for a version diff.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record CompareVersionsFlagsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? SourceVersionId,
    Guid TargetVersionId,
    long UserId
) : IQuery<VersionDiffFlagsDto>, IProjectScoped;
