namespace Qualetro.Modules.Documentation.Contracts.Dtos;

/// <summary>
/// One drift row describing how a spec snapshot pinned by an
/// <see cref="Domain.Entities.Documentation"/> relates to its documentation version.
/// </summary>
public record DocSnapshotDriftRowDto(
    Guid SnapshotPublicId,
    string SpecName,
    Guid DocumentationPublicId,
    Guid DocVersionPublicId,
    int DocVersionNumber,
    string DocVersionStatus,
    string? PinnedVersionNumber,
    string? LatestPublishedVersionNumber,
    bool DocVersionMutable
);
