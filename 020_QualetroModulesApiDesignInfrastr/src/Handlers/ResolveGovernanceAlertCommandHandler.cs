/*
 * Marks one governance alert as resolved for the requesting organization, then evicts cached
 * output tagged "governance". Matching on both public id and organization makes another
 * organization's alert report not found. Resolving an alert a second time raises a conflict rather
 * than re-running Resolve.
 */
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ResolveGovernanceAlert;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ResolveGovernanceAlertCommandHandler : ICommandHandler<ResolveGovernanceAlertCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IOutputCacheStore _cacheStore;

    public ResolveGovernanceAlertCommandHandler(
        ApiDesignDbContext dbContext,
        IOutputCacheStore cacheStore)
    {
        _dbContext = dbContext;
        _cacheStore = cacheStore;
    }

    public async Task Handle(ResolveGovernanceAlertCommand request, CancellationToken cancellationToken)
    {
        var alert = await _dbContext.GovernanceAlerts
            .FirstOrDefaultAsync(a => a.PublicId == request.AlertPublicId
                && a.OrganizationId == request.OrganizationId,
                cancellationToken);

        if (alert is null)
            throw new NotFoundException("Governance alert not found.", "ALERT_NOT_FOUND");

        if (alert.IsResolved)
            throw new ConflictException("Alert is already resolved.", "ALERT_ALREADY_RESOLVED");

        // Resolve receives the resolving user's id, and the tracked alert's changes are written by
        // the save that follows.
        alert.Resolve(request.ResolvedByUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
        // Eviction runs only after a successful save, so later cached responses are rebuilt from
        // the resolved state; if the save throws, the cache is left untouched.
        await _cacheStore.EvictByTagAsync("governance", cancellationToken);
    }
}
