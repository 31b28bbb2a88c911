/*
 * Value-equal positional records holding trigger settings; every parameter except the latency and
 * error-rate thresholds has a default.
 */
namespace Qualetro.Modules.Monitoring.Domain.ValueObjects;

public record DowntimeCondition(int ConsecutiveFailures = 3);

public record LatencyCondition(int ThresholdMs, int WindowChecks = 5);

public record ErrorRateCondition(int ThresholdPercent, int WindowChecks = 10);

public record SchemaDriftCondition(string MinSeverity = "error");
