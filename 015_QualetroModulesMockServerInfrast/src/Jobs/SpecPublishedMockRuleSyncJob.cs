/*
 * Runs as a retried Hangfire job after a spec version is published and brings the mock rules of
 * that spec up to date. It reads version data from the API design context without tracking and
 * changes rules only through the mock server context. Rules that come from the other live versions
 * of the same spec are marked stale, and rules from the published version lose their stale mark.
 * Rules that follow the draft are then frozen. All these changes are saved in one SaveChanges
 * call, and the projection cache for the published version is cleared last.
 */
using System.Linq.Expressions;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;

namespace Qualetro.Modules.MockServer.Infrastructure.Jobs;

/// <summary>
/// Exceptions are rethrown at the end of ExecuteAsync, so a failed run lets Hangfire retry it up to
/// two more times.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class SpecPublishedMockRuleSyncJob
{
    private readonly MockServerDbContext _mockServerDbContext;
    private readonly ApiDesignDbContext _apiDesignDbContext;
    private readonly IApiDesignModule _apiDesign;
    private readonly ILiveDraftMockProjector _projector;
    private readonly ILiveDraftProjectionCache _projectionCache;
    private readonly ILogger<SpecPublishedMockRuleSyncJob> _logger;

    public SpecPublishedMockRuleSyncJob(
        MockServerDbContext mockServerDbContext,
        ApiDesignDbContext apiDesignDbContext,
        IApiDesignModule apiDesign,
        ILiveDraftMockProjector projector,
        ILiveDraftProjectionCache projectionCache,
        ILogger<SpecPublishedMockRuleSyncJob> logger)
    {
        _mockServerDbContext = mockServerDbContext;
        _apiDesignDbContext = apiDesignDbContext;
        _apiDesign = apiDesign;
        _projector = projector;
        _projectionCache = projectionCache;
        _logger = logger;
    }

    /// <summary>
    /// organizationId is used only to look up the mock server defaults. actorUserId is recorded on
    /// each frozen rule.
    /// </summary>
    public async Task ExecuteAsync(Guid versionPublicId, long organizationId, long actorUserId, CancellationToken cancellationToken)
    {
        try
        {
            var publishedVersion = await _apiDesignDbContext.SpecVersions
                .AsNoTracking()
                .Where(v => v.PublicId == versionPublicId && !v.IsDeleted)
                .Select(v => new { v.Id, v.ApiSpecificationId })
                .FirstOrDefaultAsync(cancellationToken);

            // A missing or soft-deleted version logs a warning and returns without throwing, so
            // Hangfire does not retry it.
            if (publishedVersion is null)
            {
                _logger.LogWarning("SpecVersion {VersionPublicId} not found, skipping stale marking",
                    versionPublicId);
                return;
            }

            // This gets the spec's other live versions. For example, if a spec has versions 10, 11
            // and 12 and 12 is published, the list is [10, 11].
            var otherVersionIds = await _apiDesignDbContext.SpecVersions
                .AsNoTracking()
                .Where(v =>
                    v.ApiSpecificationId == publishedVersion.ApiSpecificationId &&
                    v.Id != publishedVersion.Id &&
                    !v.IsDeleted)
                .Select(v => v.Id)
                .ToListAsync(cancellationToken);

            // With no sibling versions the job returns before clearing stale marks, but rules
            // following the draft are still frozen for a spec's first version.
            if (otherVersionIds.Count == 0)
            {
                _logger.LogDebug("No other versions found for spec, nothing to mark stale");
                var firstFrozenCount = await FreezeLiveFollowingRulesAsync(
                    publishedVersion.Id, organizationId, actorUserId, cancellationToken);
                if (firstFrozenCount > 0)
                {
                    await _mockServerDbContext.SaveChangesAsync(cancellationToken);
                }
                _projectionCache.InvalidateVersion(publishedVersion.Id);
                return;
            }

            // These rules are loaded with tracking so that MarkAsStale is saved later. Rules that
            // are already stale are left out, so the count covers only newly marked rules.
            var rulesToMarkStale = await _mockServerDbContext.MockRules
                .Where(r => r.SourceSpecVersionId.HasValue &&
                            otherVersionIds.Contains(r.SourceSpecVersionId.Value) &&
                            !r.IsDeleted &&
                            !r.IsStale)
                .ToListAsync(cancellationToken);

            foreach (var rule in rulesToMarkStale)
            {
                rule.MarkAsStale();
            }

            // This undoes an earlier publish. If publishing 12 marked version 11's rules stale,
            // publishing 11 again clears those marks.
            var rulesToClearStale = await _mockServerDbContext.MockRules
                .Where(r => r.SourceSpecVersionId == publishedVersion.Id &&
                            !r.IsDeleted &&
                            r.IsStale)
                .ToListAsync(cancellationToken);

            foreach (var rule in rulesToClearStale)
            {
                rule.ClearStale();
            }

            // The freeze step works on the same tracked context, so the stale changes and the
            // frozen bodies are saved together by the one SaveChanges call.
            var frozenCount = await FreezeLiveFollowingRulesAsync(
                publishedVersion.Id, organizationId, actorUserId, cancellationToken);

            // The database round trip is skipped when none of the three steps changed anything.
            if (rulesToMarkStale.Count > 0 || rulesToClearStale.Count > 0 || frozenCount > 0)
            {
                await _mockServerDbContext.SaveChangesAsync(cancellationToken);
            }

            // The cache is cleared even when nothing was saved, so the next read rebuilds the
            // projection for this version.
            _projectionCache.InvalidateVersion(publishedVersion.Id);

            _logger.LogDebug("Marked {StaleCount} rules as stale, cleared {ClearedCount}, froze {FrozenCount} for version {VersionPublicId}",
                rulesToMarkStale.Count, rulesToClearStale.Count, frozenCount, versionPublicId);
        }
        catch (Exception ex)
        {
            // The error is logged with the version id and rethrown with its stack kept, so the job
            // is recorded as failed.
            _logger.LogError(ex, "Error syncing mock rules for published version {VersionPublicId}",
                versionPublicId);
            throw;
        }
    }

    /// <summary>
    /// When a version is published, every rule still following the live draft
    /// (CanFollowDraftLive) gets its stored body materialised from the current
    /// projection, so a later draft edit can no longer change it. Rules that do
    /// not follow the draft keep their existing body.
    /// </summary>
    private async Task<int> FreezeLiveFollowingRulesAsync(
        long publishedVersionId,
        long organizationId,
        long actorUserId,
        CancellationToken cancellationToken)
    {
        // CanFollowDraftLive is checked on the loaded entities after the query runs, not in SQL.
        // MockServer is included because the projector needs each rule's server.
        var followingRules = (await _mockServerDbContext.MockRules
            .Include(r => r.MockServer)
            .Where(r => r.SourceSpecVersionId == publishedVersionId && !r.IsDeleted)
            .ToListAsync(cancellationToken))
            .Where(r => r.CanFollowDraftLive)
            .ToList();

        if (followingRules.Count == 0)
        {
            return 0;
        }

        // When the organization has no stored defaults, a default object is built in memory. It is
        // not added to the context here.
        var orgDefaults = await _mockServerDbContext.OrgMockServerDefaults
            .FirstOrDefaultAsync(d => d.OrganizationId == organizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(organizationId);

        // Rules without a source endpoint add no id. For example, endpoints 5, 5, 7 and null give
        // [5, 7].
        var endpointIds = followingRules
            .Where(r => r.SourceEndpointId.HasValue)
            .Select(r => r.SourceEndpointId!.Value)
            .Distinct()
            .ToList();

        // All the projections are fetched in one batch call rather than one call per rule.
        var projections = await _apiDesign.GetResponseProjectionsForEndpointsAsync(endpointIds, cancellationToken);

        var frozen = 0;
        foreach (var rule in followingRules)
        {
            var projection = await _projector.MaterializeFrozenAsync(
                rule, rule.MockServer, orgDefaults, projections, cancellationToken);

            // When the projector returns null, the rule is left as it is and not counted.
            if (projection is null)
            {
                continue;
            }

            // Only the body is replaced. The status code, content type and headers are passed back
            // unchanged.
            rule.UpdateResponse(
                rule.ResponseStatusCode,
                rule.ResponseContentType,
                rule.ResponseHeaders,
                projection.Body);

            // Only the dynamic flag comes from the projection. The conditional responses and error
            // simulation settings are kept.
            rule.UpdateDynamicSettings(
                projection.IsDynamic,
                rule.ConditionalResponsesJson,
                rule.ErrorSimulation,
                rule.ErrorSimulationProbability);

            rule.SetModified(actorUserId);
            frozen++;
        }

        // The count is the number of rules actually updated, and the caller uses it to decide
        // whether to save.
        return frozen;
    }
}
