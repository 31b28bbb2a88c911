/*
 * Holds organisation-wide totals in four immutable records, one each for security, monitoring,
 * documentation and mock coverage, and nests them in one result.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record OrgPlatformHealthDto(
    OrgSecurityAggregateDto Security,
    OrgMonitoringAggregateDto Monitoring,
    OrgDocCoverageAggregateDto DocCoverage,
    OrgMockCoverageAggregateDto MockCoverage
);

/// <summary>
/// AvgScore is an int, so a fractional average has to be rounded before this is built.
/// </summary>
public record OrgSecurityAggregateDto(
    int AvgScore,
    int TotalCritical,
    int ProjectCount
);

public record OrgMonitoringAggregateDto(
    int TotalMonitors,
    int DownCount,
    int OpenIncidents
);

public record OrgDocCoverageAggregateDto(
    int TotalDocs,
    int PublishedCount,
    int DraftCount
);

public record OrgMockCoverageAggregateDto(
    int TotalRules,
    int ActiveRules
);
