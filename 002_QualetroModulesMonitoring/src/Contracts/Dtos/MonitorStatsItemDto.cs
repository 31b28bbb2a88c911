/*
 * Immutable per-monitor statistics record whose nullable fields can be absent, with sparkline
 * buckets listed in Buckets.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitorStatsItemDto(
    Guid MonitorId,
    double? Uptime24h,
    double? P95ResponseTimeMs,
    IReadOnlyList<SparklineBucketDto> Buckets,
    int? LastFailureStatusCode,
    string? LastFailureMessage,
    DateTime? DownSince);
