namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// Represents a single failed item in a bulk status update.
/// </summary>
public record BulkFindingFailureDto(
    Guid FindingId,
    string Reason
);
