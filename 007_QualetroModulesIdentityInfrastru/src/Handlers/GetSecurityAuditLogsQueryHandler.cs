/*
 * Loads the organization by public id, awaits the billing module's audit_log feature check for it,
 * and then builds an untracked query over that organization's security audit rows with optional
 * filters. It counts the filtered rows and fetches one page, newest first, as flat rows.
 * SecurityAuditLogProjector then turns the page into DTOs using the same context. The result
 * carries those DTOs, the full filtered count and the request's Skip and Take.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Queries.GetSecurityAuditLogs;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

/// <summary>
/// Returns paginated security audit events for the caller's organization. Enforces
/// the `audit_log` feature gate and scopes the query
/// to the org resolved from the request.
/// </summary>
public class GetSecurityAuditLogsQueryHandler
    : IQueryHandler<GetSecurityAuditLogsQuery, SecurityAuditLogPagedResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IBillingModule _billing;

    public GetSecurityAuditLogsQueryHandler(
        IdentityDbContext dbContext,
        IBillingModule billing)
    {
        _dbContext = dbContext;
        _billing = billing;
    }

    public async Task<SecurityAuditLogPagedResult> Handle(
        GetSecurityAuditLogsQuery request,
        CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(
                o => o.PublicId == request.OrganizationPublicId,
                cancellationToken)
            ?? throw new NotFoundException(
                $"Organization {request.OrganizationPublicId} not found.",
                "ORGANIZATION_NOT_FOUND");

        // The check needs the internal organization Id, so it follows the lookup, and it runs
        // before any audit row is queried.
        await _billing.CheckFeatureAsync(organization.Id, "audit_log", cancellationToken);

        var query = _dbContext.SecurityAuditLogs
            .AsNoTracking()
            .Where(l => l.OrganizationId == organization.Id);

        // A filter is added only for a supplied value, so null, blank or whitespace strings and
        // absent dates leave that field unfiltered; EventType and EventTypePrefix combine, so
        // EventType "x" with a prefix that "x" lacks returns no rows.
        if (!string.IsNullOrWhiteSpace(request.EventType))
            query = query.Where(l => l.EventType == request.EventType);

        if (!string.IsNullOrWhiteSpace(request.EventTypePrefix))
            query = query.Where(l => l.EventType.StartsWith(request.EventTypePrefix));

        if (!string.IsNullOrWhiteSpace(request.Action))
            query = query.Where(l => l.Action == request.Action);

        // When an email fragment is given, rows with no actor email are excluded, and the fragment
        // is matched as a substring.
        if (!string.IsNullOrWhiteSpace(request.ActorEmail))
            query = query.Where(l => l.ActorEmail != null && l.ActorEmail.Contains(request.ActorEmail));

        // Both date bounds are inclusive.
        if (request.FromDate.HasValue)
            query = query.Where(l => l.CreatedAt >= request.FromDate.Value);

        if (request.ToDate.HasValue)
            query = query.Where(l => l.CreatedAt <= request.ToDate.Value);

        // The count runs on the filtered query before ordering and paging, so it reports every
        // match rather than the page size.
        var totalCount = await query.CountAsync(cancellationToken);
        // Ordering comes before Skip and Take so pages follow creation time; for example, Skip 20
        // with Take 10 returns the 21st to 30th newest entries.
        var page = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(l => new SecurityAuditLogRow(
                l.PublicId,
                l.EventType,
                l.Action,
                l.Actor,
                l.ActorEmail,
                l.ActorIpAddress,
                l.UserAgent,
                l.TargetUserId,
                l.TargetEntityType,
                l.TargetEntityId,
                l.Details,
                l.FailureReason,
                l.CreatedAt))
            .ToListAsync(cancellationToken);

        // The page is loaded first and then passed to the projector with the context, so the
        // projector works only on this page's rows.
        var resolved = await SecurityAuditLogProjector
            .ToDtosAsync(page, _dbContext, cancellationToken);

        return new SecurityAuditLogPagedResult(resolved, totalCount, request.Skip, request.Take);
    }
}
