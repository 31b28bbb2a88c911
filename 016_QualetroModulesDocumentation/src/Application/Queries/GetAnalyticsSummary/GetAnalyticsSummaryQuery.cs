/*
 * Query record asking for an analytics summary of one documentation in a project, answered with an
 * AnalyticsSummaryResult.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetAnalyticsSummary;

/// <summary>
/// Callers need both the docs:manage-portal permission and at least Viewer access to the project;
/// DaysBack is 30 when the caller omits it.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetAnalyticsSummaryQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId,
    int DaysBack = 30) : IQuery<AnalyticsSummaryResult>, IProjectScoped;
