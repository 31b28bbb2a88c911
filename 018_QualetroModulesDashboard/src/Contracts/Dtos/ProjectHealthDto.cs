/*
 * Immutable record giving a project's integer health score, its factors and a trend string.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record ProjectHealthDto(
    Guid ProjectId,
    string ProjectName,
    int HealthScore,
    HealthFactorsDto Factors,
    string Trend
);
