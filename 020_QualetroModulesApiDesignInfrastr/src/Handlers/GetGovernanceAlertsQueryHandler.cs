/*
 * Reads an organization's governance alerts without change tracking, optionally keeps only
 * unresolved ones, pairs each alert with its non-deleted API specification, and returns at most
 * the 100 newest as DTOs. The filtering, join, ordering and cap build one query that runs only
 * when ToListAsync executes.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetGovernanceAlerts;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetGovernanceAlertsQueryHandler : IQueryHandler<GetGovernanceAlertsQuery, IReadOnlyList<GovernanceAlertDto>>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetGovernanceAlertsQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<GovernanceAlertDto>> Handle(
        GetGovernanceAlertsQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.GovernanceAlerts
            .AsNoTracking()
            .Where(a => a.OrganizationId == request.OrganizationId);

        // An alert counts as unresolved while its ResolvedAt is still null.
        if (request.UnresolvedOnly)
            query = query.Where(a => a.ResolvedAt == null);

        // The inner join drops alerts whose specification is soft-deleted or missing, and because
        // Take comes after the join, those dropped alerts never use up any of the 100 slots.
        var alerts = await query
            .Join(_dbContext.ApiSpecifications.AsNoTracking().Where(s => !s.IsDeleted),
                a => a.ApiSpecificationId,
                s => s.Id,
                (a, s) => new { Alert = a, Spec = s })
            .OrderByDescending(x => x.Alert.CreatedAt)
            .Take(100)
            .Select(x => new GovernanceAlertDto(
                x.Alert.PublicId,
                x.Alert.AlertType.ToString(),
                x.Alert.Severity.ToString(),
                x.Spec.PublicId,
                x.Spec.Name,
                x.Alert.Message,
                x.Alert.IsResolved,
                x.Alert.ResolvedAt,
                x.Alert.CreatedAt))
            .ToListAsync(cancellationToken);

        return alerts;
    }
}
