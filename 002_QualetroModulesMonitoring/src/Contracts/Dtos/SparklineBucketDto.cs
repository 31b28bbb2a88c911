/*
 * Positional record holding one bucket's average response time, total count and failed count.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record SparklineBucketDto(int Bucket, double AvgResponseTimeMs, int TotalCount, int FailedCount);
