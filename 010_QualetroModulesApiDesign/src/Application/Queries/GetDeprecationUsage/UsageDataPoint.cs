/*
 * One dated sample with a request count and a unique-consumer count.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;

public record UsageDataPoint(DateOnly Date, int RequestCount, int UniqueConsumers);
