/*
 * Immutable record of organization-wide spec quality totals, average score and count of specs with
 * errors.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record OrgSpecQualityAggregateDto(
    int AvgScore,
    int TotalSpecs,
    int TotalErrors,
    int TotalWarnings,
    int TotalInfos,
    int SpecsWithErrors);
