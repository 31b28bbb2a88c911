/*
 * Carries a scan profile's settings as an immutable record: per-scanner toggles, persona lists
 * keyed by string, excluded endpoint IDs, request throttling limits, notification flags, an
 * optional cron schedule and fuzzing intensity.
 */
using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// Record equality compares the dictionary and list members by reference, so two instances holding
/// separate collections with identical contents are not equal.
/// </summary>
public record ScanProfileDto(
    Guid Id,
    string Name,
    string? Description,
    Guid EnvironmentPublicId,
    Guid ApiSpecificationPublicId,
    IReadOnlyDictionary<string, bool> ScannerSelection,
    IReadOnlyDictionary<string, IReadOnlyList<string>> PersonaAssignments,
    IReadOnlyList<Guid> ExcludedEndpointPublicIds,
    int MaxConcurrentRequests,
    int RequestDelayMs,
    int RequestTimeBudgetSeconds,
    bool NotifyOnCritical,
    bool NotifyOnHigh,
    bool IsEnabled,
    string? ScheduleCron,
    bool EnableRateLimitProbe,
    int MaxProbePayloadBytes,
    FuzzingIntensity FuzzingIntensity,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
