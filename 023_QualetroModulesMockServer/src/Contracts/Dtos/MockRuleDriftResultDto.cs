/*
 * A drift result pairs a flag with a list of changes, each holding a path, change type and
 * optional old and new values.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockRuleDriftChange(string Path, string ChangeType, string? OldValue, string? NewValue);

public record MockRuleDriftResultDto(
    bool HasDrift,
    IReadOnlyList<MockRuleDriftChange> Changes,
    string? PinnedVersionNumber = null,
    string? LatestPublishedVersionNumber = null);
