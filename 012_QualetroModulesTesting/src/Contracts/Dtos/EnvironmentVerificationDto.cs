namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Verification status for one environment; run fields stay null until a run exists.
/// </summary>
public record EnvironmentVerificationDto(
    Guid EnvironmentId,
    DateTime? LastVerifiedAt,
    string? LastRunStatus,      // null if no run has ever happened
    Guid? LastRunId,
    string? LastRunBaselineVersion,
    string? LastRunCheckedVersion,
    int PendingCases);
