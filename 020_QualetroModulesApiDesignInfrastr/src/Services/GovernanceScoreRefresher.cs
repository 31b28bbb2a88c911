/*
 * Recalculates governance scores for one API specification and stores the new snapshot. It then
 * evicts output-cache entries tagged "governance", evaluates alerts and publishes a lifecycle
 * event, in that order. The last two steps each sit in their own try/catch that only logs, so once
 * the save succeeds the caller always gets the persisted snapshot back.
 */
using MediatR;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class GovernanceScoreRefresher : IGovernanceScoreRefresher
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly IGovernanceScoreCalculator _calculator;
    private readonly IGovernanceAlertService _alertService;
    private readonly IPublisher _publisher;
    private readonly IOutputCacheStore _cacheStore;
    private readonly ILogger<GovernanceScoreRefresher> _logger;

    public GovernanceScoreRefresher(
        ApiDesignDbContext dbContext,
        IGovernanceScoreCalculator calculator,
        IGovernanceAlertService alertService,
        IPublisher publisher,
        IOutputCacheStore cacheStore,
        ILogger<GovernanceScoreRefresher> logger)
    {
        _dbContext = dbContext;
        _calculator = calculator;
        _alertService = alertService;
        _publisher = publisher;
        _cacheStore = cacheStore;
        _logger = logger;
    }

    public async Task<GovernanceSnapshot> RefreshAsync(
        ApiSpecification spec,
        long projectId,
        long organizationId,
        long? actorUserId,
        string? actorUserName,
        CancellationToken cancellationToken = default)
    {
        // The calculator is given only the spec id and organization; projectId is used solely in
        // the published event.
        var snapshot = await _calculator.CalculateAsync(
            spec.Id,
            organizationId: organizationId,
            cancellationToken: cancellationToken);

        _dbContext.GovernanceSnapshots.Add(snapshot);
        // The save comes before the eviction, so a response recached after the eviction can read
        // the new snapshot.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // This evicts every output-cache entry carrying the "governance" tag, not only entries for
        // this spec.
        await _cacheStore.EvictByTagAsync("governance", cancellationToken);

        // An alert failure is logged and swallowed, so the event below is still published and the
        // saved snapshot is still returned.
        try
        {
            await _alertService.EvaluateAndCreateAlertsAsync(
                snapshot,
                organizationId,
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to evaluate governance alerts for spec {SpecId}", spec.Id);
        }

        // A publish failure is likewise only logged, and the snapshot is already persisted by this
        // point.
        try
        {
            await _publisher.Publish(
                ApiDesignLifecycleEvent.GovernanceScoreCalculated(
                    organizationId,
                    projectId,
                    actorUserId ?? 0,
                    actorUserName ?? "System",
                    spec.PublicId,
                    spec.Name,
                    snapshot.OverallScore,
                    snapshot.StyleGuideScore,
                    snapshot.DocumentationScore,
                    snapshot.SecurityScore,
                    snapshot.ConsistencyScore),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish governance score calculated event for spec {SpecId}", spec.Id);
        }

        return snapshot;
    }
}
