/*
 * Carries one scan run's status, timing, check counts, score and scanner progress as an immutable
 * positional record.
 */
using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// The last four parameters default to zero or null, so callers can build a run without progress or
/// cancellation data.
/// </summary>
public record ScanRunDto(
    Guid Id,
    Guid ScanProfilePublicId,
    ScanStatus Status,
    ScanTrigger Trigger,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int TotalChecks,
    int ChecksPassed,
    int ChecksFailed,
    int ChecksSkipped,
    int SecurityScore,
    string? ErrorMessage,
    int OpenFindingsCount,
    int EnabledScannerCount = 0,
    int ScannersCompleted = 0,
    string? CurrentScannerId = null,
    DateTime? CancelRequestedAt = null);
