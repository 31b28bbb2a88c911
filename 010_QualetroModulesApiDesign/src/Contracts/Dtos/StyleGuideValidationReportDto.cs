/*
 * Bundles style-guide violations with error, warning and info counts and an error flag.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record StyleGuideValidationReportDto(
    IReadOnlyList<StyleGuideViolationDto> Violations,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    bool HasErrors);
