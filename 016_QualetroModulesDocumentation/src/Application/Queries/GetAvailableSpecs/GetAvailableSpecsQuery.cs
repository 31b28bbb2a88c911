using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetAvailableSpecs;

/// <summary>
/// Returns API specifications available for "Add API Reference" in editor.
/// Shows all specs from the organization, marking those with published versions.
/// </summary>
[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetAvailableSpecsQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    long OrganizationId) : IQuery<GetAvailableSpecsResult>, IProjectScoped;

/// <summary>
/// Result of GetAvailableSpecsQuery, one entry per specification in the organization, including
/// specs without any published version.
/// </summary>
public record GetAvailableSpecsResult(IReadOnlyList<AvailableSpecDto> Specs);

/// <summary>
/// LatestPublishedVersionNumber is nullable; expect null when HasPublishedVersion is false.
/// </summary>
public record AvailableSpecDto(
    Guid PublicId,
    string Name,
    bool HasPublishedVersion,
    string? LatestPublishedVersionNumber);
