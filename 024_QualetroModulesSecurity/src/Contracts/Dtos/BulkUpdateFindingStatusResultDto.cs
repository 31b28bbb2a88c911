namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// Result of a best-effort bulk status update: how many findings were updated, and each skipped
/// finding with its reason.
/// </summary>
public record BulkUpdateFindingStatusResultDto(
    int UpdatedCount,
    IReadOnlyList<BulkFindingFailureDto> Failures
);
