/*
 * Exports an organization's security audit log. It looks up the organization, awaits the billing
 * feature check, builds a filtered query over that organization's entries, takes the newest rows
 * up to the cap and turns them into DTOs through SecurityAuditLogProjector.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Queries.ExportSecurityAuditLogs;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class ExportSecurityAuditLogsQueryHandler : IQueryHandler<ExportSecurityAuditLogsQuery, IReadOnlyList<SecurityAuditLogDto>>
{
    // Hard cap on exported rows per call so a runaway query (no filters, all-time range)
    // can't pull millions of rows over the wire.
    private const int MaxExportEntries = 10_000;

    private readonly IdentityDbContext _dbContext;
    private readonly IBillingModule _billing;

    public ExportSecurityAuditLogsQueryHandler(IdentityDbContext dbContext, IBillingModule billing)
    {
        _dbContext = dbContext;
        _billing = billing;
    }

    public async Task<IReadOnlyList<SecurityAuditLogDto>> Handle(ExportSecurityAuditLogsQuery request, CancellationToken cancellationToken)
    {
        // Gate the export behind the audit_log_export feature.
        var org = await _dbContext.Organizations
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId, cancellationToken)
            ?? throw new NotFoundException($"Organization {request.OrganizationPublicId} not found.", "ORGANIZATION_NOT_FOUND");

        // The feature check is awaited before any log row is read.
        await _billing.CheckFeatureAsync(org.Id, "audit_log_export", cancellationToken);

        var query = _dbContext.SecurityAuditLogs.AsNoTracking().Where(l => l.OrganizationId == org.Id);

        // Each filter set on the request adds another Where, so the filters combine with AND, and
        // blank strings or null dates add no filter. EventType and EventTypePrefix can apply
        // together: "org.deleted" with the prefix "org." still matches.
        if (!string.IsNullOrWhiteSpace(request.EventType))
            query = query.Where(l => l.EventType == request.EventType);
        if (!string.IsNullOrWhiteSpace(request.EventTypePrefix))
            query = query.Where(l => l.EventType.StartsWith(request.EventTypePrefix));
        if (!string.IsNullOrWhiteSpace(request.Action))
            query = query.Where(l => l.Action == request.Action);
        // The actor email filter is a substring match, and once it is set, rows with no email
        // never match.
        if (!string.IsNullOrWhiteSpace(request.ActorEmail))
            query = query.Where(l => l.ActorEmail != null && l.ActorEmail.Contains(request.ActorEmail));
        // Both date bounds are inclusive.
        if (request.FromDate.HasValue)
            query = query.Where(l => l.CreatedAt >= request.FromDate.Value);
        if (request.ToDate.HasValue)
            query = query.Where(l => l.CreatedAt <= request.ToDate.Value);

        // Sorting newest first before Take means that when more than 10,000 rows match, the oldest
        // ones are dropped.
        var rows = await query
            .OrderByDescending(l => l.CreatedAt)
            .Take(MaxExportEntries)
            .Select(l => new SecurityAuditLogRow(
                l.PublicId, l.EventType, l.Action, l.Actor, l.ActorEmail,
                l.ActorIpAddress, l.UserAgent, l.TargetUserId,
                l.TargetEntityType, l.TargetEntityId, l.Details,
                l.FailureReason, l.CreatedAt))
            .ToListAsync(cancellationToken);

        // The projector receives the context as well as the projected rows.
        return await SecurityAuditLogProjector.ToDtosAsync(rows, _dbContext, cancellationToken);
    }
}
