using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Queries.GetPageFeedback;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

/// <summary>
/// Lists the individual feedback entries of one documentation, newest first, one page at a time.
/// API reference rows are named the way GetFeedbackSummaryQueryHandler names them: by the
/// snapshot's public id, and by "METHOD path" or, without a path, the spec name.
/// </summary>
public class GetPageFeedbackQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetPageFeedbackQuery, PageFeedbackListResult>
{
    private const int MaxPageSize = 100;

    public async Task<PageFeedbackListResult> Handle(
        GetPageFeedbackQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var documentation = await dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, MaxPageSize);

        var query = dbContext.PageFeedbacks.AsNoTracking()
            .Where(f => f.DocumentationId == documentation.Id && f.OrganizationId == request.OrganizationId);

        // Each filter applies only when given.
        if (request.IsPositive.HasValue)
            query = query.Where(f => f.IsPositive == request.IsPositive.Value);

        if (request.PagePublicId.HasValue)
        {
            var targetId = request.PagePublicId.Value;
            query = query.Where(f =>
                (f.DocPage != null && f.DocPage.PublicId == targetId)
                || (f.ApiSpecSnapshot != null && f.ApiSpecSnapshot.PublicId == targetId));
        }

        if (request.FromDate.HasValue)
            query = query.Where(f => f.CreatedAt >= request.FromDate.Value);

        if (request.ToDate.HasValue)
            query = query.Where(f => f.CreatedAt <= request.ToDate.Value);

        var totalCount = await query.CountAsync(cancellationToken);

        var rows = await query
            .OrderByDescending(f => f.CreatedAt)
            .ThenByDescending(f => f.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(f => new
            {
                f.PublicId,
                f.IsPositive,
                f.Comment,
                f.CreatedAt,
                f.EndpointMethod,
                f.EndpointPath,
                PagePublicId = f.DocPage != null ? (Guid?)f.DocPage.PublicId : null,
                PageTitle = f.DocPage != null ? f.DocPage.Title : null,
                PageSlug = f.DocPage != null ? f.DocPage.Slug : null,
                SnapshotPublicId = f.ApiSpecSnapshot != null ? (Guid?)f.ApiSpecSnapshot.PublicId : null,
                SpecName = f.ApiSpecSnapshot != null ? f.ApiSpecSnapshot.SpecName : null
            })
            .ToListAsync(cancellationToken);

        var items = rows.Select(r =>
        {
            if (r.PagePublicId.HasValue)
            {
                return new PageFeedbackEntry(
                    r.PublicId, r.PagePublicId, r.PageTitle, r.PageSlug,
                    FeedbackTargetKind.Page, null, r.IsPositive, r.Comment, r.CreatedAt);
            }

            var isEndpoint = r.EndpointPath is not null;
            return new PageFeedbackEntry(
                r.PublicId,
                r.SnapshotPublicId,
                isEndpoint ? $"{r.EndpointMethod} {r.EndpointPath}" : r.SpecName,
                null,
                isEndpoint ? FeedbackTargetKind.ApiEndpoint : FeedbackTargetKind.ApiIndex,
                r.SpecName,
                r.IsPositive,
                r.Comment,
                r.CreatedAt);
        }).ToList();

        return new PageFeedbackListResult(items, totalCount, page, pageSize);
    }
}
