using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;

/// <summary>
/// Compares two spec versions and produces a diff.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record CompareVersionsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? SourceVersionId,
    Guid TargetVersionId,
    long UserId
) : IQuery<VersionDiffResultDto>, IProjectScoped;
