/*
 * Carries endpoint totals and how many have descriptions or examples.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record DocumentationCoverageDto(
    int TotalEndpoints,
    int EndpointsWithDescription,
    int EndpointsWithExamples);
