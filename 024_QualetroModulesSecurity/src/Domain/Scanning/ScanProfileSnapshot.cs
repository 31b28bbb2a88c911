using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Immutable-for-the-run projection of a <c>ScanProfile</c> (§7.1) — the Environment,
/// the scanner set, exclusions, and rate-limit controls the scan runs with. Passed into
/// <see cref="ScanContext"/> and never mutated mid-run.
/// </summary>
public sealed record ScanProfileSnapshot(
    long ProfileId,
    Guid ProfilePublicId,
    long ProjectId,
    long EnvironmentId,
    long ApiSpecificationId,
    IReadOnlySet<string> EnabledScannerIds,
    IReadOnlySet<long> ExcludedEndpointIds,
    int MaxConcurrentRequests,
    int RequestDelayMs,
    int RequestTimeBudgetSeconds,
    bool EnableRateLimitProbe = false,
    int MaxProbePayloadBytes = 1_048_576,
    FuzzingIntensity FuzzingIntensity = FuzzingIntensity.Off);
