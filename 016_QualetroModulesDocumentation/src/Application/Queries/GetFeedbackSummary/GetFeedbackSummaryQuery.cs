using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetFeedbackSummary;

/// <summary>
/// Gets the feedback summary of a documentation for the last DaysBack days.
///
/// AUTHORIZATION FILTERS:
/// - RequirePermission    :  docs:manage-portal
/// - RequireProjectAccess :  Viewer role on the project
/// - ProjectPublicId      :  is the project for which project role is checked
/// - DocumentationPublicId:  is the target documentation
/// - OrganizationId       :  is the organization owning the project
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetFeedbackSummaryQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId,
    int DaysBack = 30) : IQuery<FeedbackSummaryResult>, IProjectScoped;
