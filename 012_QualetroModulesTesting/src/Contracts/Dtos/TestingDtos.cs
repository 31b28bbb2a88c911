namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Compact progress snapshot for polling-based execution tracking.
/// </summary>
public record CliRunStatusDto(
    Guid Id,
    string Status,
    int CompletedCases,
    int TotalCases,
    int PassedCases,
    int FailedCases,
    long CurrentDurationMs,
    DateTime StartedAt,
    DateTime? CompletedAt
);

/// <summary>
/// Schema drift detection result for a single endpoint.
/// </summary>
public record SchemaDriftResultDto(
    bool HasDrift,
    string? CurrentSchemaJson,
    string? SnapshotSchemaJson,
    IReadOnlyList<SchemaDriftChange> Changes,
    string? LinkedVersionNumber = null,
    string? CurrentVersionNumber = null
);

/// <summary>
/// One entry in SchemaDriftResultDto.Changes, locating a single difference by Path. OldValue and
/// NewValue are nullable so one side can be absent.
/// </summary>
public record SchemaDriftChange(
    string Path,
    string ChangeType,
    string? OldValue,
    string? NewValue
);

/// <summary>
/// Preview of request changes before syncing. CurrentUrl is nullable while NewUrl is required, so a
/// preview may have no current URL to compare against.
/// </summary>
public record SyncPreviewDto(
    string? CurrentUrl,
    string NewUrl,
    string CurrentMethod,
    string NewMethod,
    string? CurrentBody,
    string? NewBody,
    bool HasChanges
);

/// <summary>
/// Aggregated contract testing summary for an application.
/// </summary>
public record ContractTestSummaryDto(
    int TotalLinked,
    int WithDrift,
    int TotalEndpoints,
    int CoveredEndpoints
);
