/*
 * One artifact row pairing an optional pinned version with the latest published one, plus its
 * changes, summary and optional related ids.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

/// <summary>
/// ChangeCount is a separate value, so nothing here keeps it equal to Changes.Count.
/// </summary>
public record StaleArtifactRowDto(
    Guid ArtifactPublicId,
    string Name,
    string Kind,
    string? PinnedVersionNumber,
    string LatestPublishedVersionNumber,
    int ChangeCount,
    string Summary,
    IReadOnlyList<DriftChangeDto> Changes,
    Guid? SuitePublicId,
    Guid? DocPublicId,
    Guid? DocVersionPublicId,
    Guid? MonitorPublicId,
    bool? DocVersionMutable);
