/*
 * Defines a query keyed by organization, project, spec and version identifiers plus the acting
 * user, and the result records it returns: affected dependent projects with per-severity counts.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.PrePublishImpactAnalysis;

/// <summary>
/// Unlike the two read queries above, this one is marked with specs:publish, yet it still asks only
/// for the Viewer project role.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Viewer)]
[RequirePermission("specs:publish")]
public record PrePublishImpactAnalysisQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long ActorUserId) : IQuery<PrePublishImpactResult>, IProjectScoped;

/// <summary>
/// Severity values are plain strings, and the four counts are stored fields beside the Dependents
/// list; nothing here derives them from it.
/// </summary>
public record PrePublishImpactResult(
    IReadOnlyList<PrePublishAffectedDependent> Dependents,
    int CriticalCount,
    int HighCount,
    int MediumCount,
    int LowCount,
    string OverallSeverity,
    bool RequiresAcknowledgement,
    bool HasDependents);

/// <summary>
/// Each dependent carries a string criticality, a list of reason strings, and counts of affected
/// test cases and mock rules.
/// </summary>
public record PrePublishAffectedDependent(
    Guid DependentProjectPublicId,
    string DependentProjectName,
    string Criticality,
    IReadOnlyList<string> Reasons,
    int AffectedTestCaseCount,
    int AffectedMockRuleCount);
