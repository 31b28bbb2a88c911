namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

/// <summary>
/// Drift detection result — artifacts derived from a spec version that is no longer current.
/// </summary>
public record SpecStaleArtifactsDto(
    Guid SpecPublicId,
    string LatestPublishedVersionNumber,
    int TotalStaleCount,
    IReadOnlyList<SpecStaleSurfaceDto> Groups);

/// <summary>
/// One surface's stale artifacts; DriftedCount is reported separately from Items, and Syncable
/// flags whether this surface can be brought up to the latest published version.
/// </summary>
public record SpecStaleSurfaceDto(
    string Surface,
    int DriftedCount,
    bool Syncable,
    IReadOnlyList<StaleArtifactRowDto> Items);
