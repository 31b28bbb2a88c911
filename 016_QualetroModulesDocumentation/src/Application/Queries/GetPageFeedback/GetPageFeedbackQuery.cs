/*
 * A paged query for feedback on one project's documentation, with optional filters, and the
 * records that carry one result page back.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPageFeedback;

/// <summary>
/// Page defaults to 1 and PageSize to 20; every filter defaults to null.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Viewer)]
[RequirePermission("docs:manage-portal")]
public record GetPageFeedbackQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId,
    int Page = 1,
    int PageSize = 20,
    bool? IsPositive = null,
    Guid? PagePublicId = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null
) : IQuery<PageFeedbackListResult>, IProjectScoped;

/// <summary>
/// TotalCount and PageSize give the page count: 45 entries at size 20 make 3 pages.
/// </summary>
public record PageFeedbackListResult(
    IReadOnlyList<PageFeedbackEntry> Items,
    int TotalCount,
    int Page,
    int PageSize
);

/// <summary>
/// The page id, title and slug are all nullable, so an entry may carry no page.
/// </summary>
public record PageFeedbackEntry(
    Guid Id,
    Guid? PagePublicId,
    string? PageTitle,
    string? PageSlug,
    FeedbackTargetKind TargetKind,
    string? SpecName,
    bool IsPositive,
    string? Comment,
    DateTime CreatedAt
);
