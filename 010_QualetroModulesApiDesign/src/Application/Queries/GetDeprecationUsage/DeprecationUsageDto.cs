/*
 * Immutable result shape for deprecation usage: data points, request and consumer totals, trend,
 * top consumers, and optional migration progress.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;

public record DeprecationUsageDto(
    IReadOnlyList<UsageDataPoint> DataPoints,
    int TotalRequests,
    int TotalUniqueConsumers,
    string Trend,
    IReadOnlyList<TopConsumer> TopConsumers,
    double? MigrationProgress,
    bool IsZeroUsage
);
