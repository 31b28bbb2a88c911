/*
 * Three spec counts, with no rule here keeping the latter two within TotalSpecs.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record VersioningDisciplineDto(
    int TotalSpecs,
    int SpecsWithPublishedVersion,
    int SpecsUsingVersioningStrategy);
