/*
 * A single immutable record groups uptime over four windows, response-time average and
 * percentiles, and check and incident counts.
 */
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// No range is enforced on these values.
/// </summary>
public record UptimeStatsDto(
    double Uptime24h,
    double Uptime7d,
    double Uptime30d,
    double Uptime90d,
    double AvgResponseTimeMs,
    double P50ResponseTimeMs,
    double P95ResponseTimeMs,
    double P99ResponseTimeMs,
    int TotalChecks,
    int FailedChecks,
    int IncidentCount
);
