/*
 * Records holding the result of a dependency impact analysis: one entry per affected dependent
 * with criticality, reasons and affected test case and mock rule ids, severity tallies, and an
 * overall severity. A separate record describes a known external service.
 */
using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

public record ImpactAnalysisResult(
    IReadOnlyList<AffectedDependent> Dependents,
    int CriticalCount,
    int HighCount,
    int MediumCount,
    int LowCount,
    ImpactSeverity OverallSeverity);

/// <summary>
/// The spec fields are nullable, so an entry can name a dependent project with no spec.
/// </summary>
public record AffectedDependent(
    long DependentProjectId,
    Guid DependentProjectPublicId,
    string DependentProjectName,
    long? DependentSpecId,
    Guid? DependentSpecPublicId,
    string? DependentSpecName,
    DependencyCriticality Criticality,
    IReadOnlyList<ImpactReason> Reasons,
    IReadOnlyList<long> AffectedTestCaseIds,
    IReadOnlyList<long> AffectedMockRuleIds);

public record ImpactReason(
    string Category,
    string Description);

public record KnownExternalServiceEntryDto(
    string Key,
    string Name,
    string BaseUrl,
    string LogoUrl,
    string Description,
    string DocsUrl);
