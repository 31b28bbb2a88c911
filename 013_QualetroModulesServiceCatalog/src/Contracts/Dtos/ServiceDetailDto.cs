/*
 * Carries one service's spec, project, owner, teams, nullable scorecard scores, maturity level,
 * dependency and endpoint counts and timestamps as a single positional record.
 */
using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// Record equality compares TeamNames by reference, so two instances holding equal names in
/// different lists are not equal.
/// </summary>
public record ServiceDetailDto(
    Guid SpecPublicId,
    string SpecName,
    Guid ProjectPublicId,
    string ProjectName,
    string ProjectSlug,
    string? Description,
    string? OwnerName,
    IReadOnlyList<string> TeamNames,
    int? DocumentationCoverage,
    int? TestCoverage,
    int? OwnershipClarity,
    int? SecurityPosture,
    int? GovernanceScore,
    int? DependencyHealth,
    int? VersioningDiscipline,
    int? OverallScore,
    MaturityLevel? MaturityLevel,
    int DependenciesInCount,
    int DependenciesOutCount,
    int EndpointCount,
    DateTimeOffset? ScorecardComputedAt,
    DateTime? LastModifiedAt);
