/*
 * Wraps a dictionary mapping Guid keys to integer usage counts.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SchemaUsageCountsDto(Dictionary<Guid, int> UsageCounts);
