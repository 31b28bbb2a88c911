/*
 * Returns one page of an organization's API-design audit entries. Optional request filters narrow
 * the entries, then the matches are counted, and one page is read newest first. Each entry on the
 * page is joined to its API specification to fill the DTO. All reads skip change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetApiDesignAuditLog;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetApiDesignAuditLogQueryHandler : IQueryHandler<GetApiDesignAuditLogQuery, AuditLogPagedResult>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetApiDesignAuditLogQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<AuditLogPagedResult> Handle(GetApiDesignAuditLogQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.ApiDesignAuditEntries.AsNoTracking()
            .Where(e => e.OrganizationId == request.OrganizationId);

        if (request.SpecPublicId.HasValue)
        {
            // The spec filter takes a public id, so it is resolved to the internal key first.
            // Deleted specs do not match. When no spec is found, FirstOrDefaultAsync yields 0.
            var specId = await _dbContext.ApiSpecifications.AsNoTracking()
                .Where(s => s.PublicId == request.SpecPublicId.Value && !s.IsDeleted)
                .Select(s => s.Id)
                .FirstOrDefaultAsync(cancellationToken);

            if (specId > 0)
            {
                query = query.Where(e => e.ApiSpecificationId == specId);
            }
            else
            {
                // An unknown or deleted spec makes the result empty instead of dropping the
                // filter. The count is then 0 and no items are returned.
                query = query.Where(e => false);
            }
        }

        if (!string.IsNullOrWhiteSpace(request.EntityType))
            query = query.Where(e => e.EntityType == request.EntityType);

        if (request.EntityPublicId.HasValue)
            query = query.Where(e => e.EntityPublicId == request.EntityPublicId.Value);

        if (request.ActorUserId.HasValue)
            query = query.Where(e => e.ActorUserId == request.ActorUserId.Value);

        if (!string.IsNullOrWhiteSpace(request.Action))
            query = query.Where(e => e.Action == request.Action);

        // Both date bounds are inclusive.
        if (request.DateFrom.HasValue)
            query = query.Where(e => e.CreatedAt >= request.DateFrom.Value);

        if (request.DateTo.HasValue)
            query = query.Where(e => e.CreatedAt <= request.DateTo.Value);

        // The total is counted before paging, so it covers every filtered match.
        var totalResults = await query.CountAsync(cancellationToken);

        // Page is 1-based: page 3 with size 20 skips 40 rows and takes 20. The inner join runs
        // after paging, so an entry whose spec row is missing drops out, and the page can then be
        // shorter than PageSize.
        var items = await query
            .OrderByDescending(e => e.CreatedAt)
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking(),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => new ApiDesignAuditLogDto(
                    e.PublicId,
                    s.PublicId,
                    s.Name,
                    e.EntityType,
                    e.EntityPublicId,
                    e.Action,
                    e.ActorUserName,
                    e.ChangedFields,
                    e.Details,
                    e.CreatedAt,
                    e.ActorType,
                    e.ActorApiKeyName))
            .ToListAsync(cancellationToken);

        return new AuditLogPagedResult(items, totalResults, request.Page, request.PageSize);
    }
}
