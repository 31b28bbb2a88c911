using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.MockServer.Infrastructure.Services;
using Qualetro.Modules.Projects.Contracts;

namespace Qualetro.Modules.MockServer.Infrastructure.Jobs;

/// <summary>
/// Re-points the Draft-Live <see cref="MockRule"/>s of a project's mock server at the pinned
/// baseline of a mock-source environment when that pin moves. A refresh / forward-merge re-pins
/// the env but leaves the rules carrying the old pinned endpoint + version ids; this job advances
/// those ids to the new pinned endpoint and re-materialises a Frozen rule's response from the
/// new pinned contract. A rule whose endpoint is gone in the new pin is marked stale.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class SpecPromotedMockRuleSyncJob(
    MockServerDbContext dbContext,
    IApiDesignModule apiDesign,
    IProjectsModule projectsModule,
    ILiveDraftMockProjector projector,
    ILiveDraftProjectionCache projectionCache,
    ILogger<SpecPromotedMockRuleSyncJob> logger)
{
    public async Task ExecuteAsync(
        long projectId,
        Guid environmentPublicId,
        long organizationId,
        long actorUserId,
        CancellationToken cancellationToken)
    {
        // The moved env is the member the hook fired on; only a mock spec source carries Draft-Live
        // members whose rules ride the pin.
        var env = await projectsModule.GetEnvironmentInProjectAsync(projectId, environmentPublicId, cancellationToken);
        // An unknown or non-mock-source environment ends the job without changes.
        if (env is null || !env.IsMockSource)
            return;

        // The project's mock server and its live rules that carry a source endpoint.
        var mockServer = await dbContext.MockServers
            .FirstOrDefaultAsync(m => m.ProjectId == projectId, cancellationToken);

        if (mockServer is null)
            return;

        // Rules without a source endpoint are never touched, since there is nothing to resolve
        // against the pin.
        var liveRules = await dbContext.MockRules
            .Include(r => r.MockServer)
            .Where(r => r.MockServerId == mockServer.Id
                && r.SourceEndpointId != null
                && !r.IsDeleted)
            .ToListAsync(cancellationToken);

        if (liveRules.Count == 0)
            return;

        // Falls back to built-in defaults when the organization has no stored row, so
        // materialisation always has defaults to read.
        var globalDefaults = await dbContext.OrgMockServerDefaults
                .FirstOrDefaultAsync(d => d.OrganizationId == organizationId, cancellationToken)
            ?? OrgMockServerDefaults.CreateDefault(organizationId);

        var repointed = 0;
        var materialised = 0;

        // Every spec-version id a re-pointed rule now sources from.
        var staleVersions = new HashSet<long>();

        foreach (var rule in liveRules)
        {
            var outcome = await apiDesign.GetPinnedContractForEndpointAsync(
                rule.SourceEndpointId!.Value, env.Id, cancellationToken);

            // Either a missing baseline or a missing contract counts as gone; the rule keeps its
            // old ids and only its stale flag changes.
            if (!outcome.HasBaseline || outcome.Contract is null)
            {
                // The pinned env no longer carries this endpoint → the mock is stale.
                rule.MarkAsStale();
                continue;
            }

            var contract = outcome.Contract;
            // Compares both ids, so a rule is re-pointed when either the endpoint or the spec
            // version moved; a rule already on the pinned pair is left unmodified and not counted.
            if (!(rule.SourceEndpointId == contract.Id && rule.SourceSpecVersionId == contract.SpecVersionId))
            {
                rule.SetSourceEndpoint(contract.Id);
                if (contract.SpecVersionId.HasValue)
                {
                    rule.SetSourceSpecVersion(contract.SpecVersionId.Value);
                    // Only versions a rule was moved onto are collected; the HashSet keeps one
                    // invalidation per version however many rules share it.
                    staleVersions.Add(contract.SpecVersionId.Value);
                }
                rule.SetModified(actorUserId);
                repointed++;
            }

            // Runs for every rule the pin still carries, re-pointed or not, so a rule marked stale
            // by an earlier pin recovers once its endpoint returns.
            rule.ClearStale();

            // Re-materialise a FROZEN rule's response from the new pinned contract, only when the
            // rule can still follow live; otherwise leave the response untouched.
            if (outcome.IsFrozen && rule.CanFollowDraftLive)
            {
                var projection = await projector.MaterializeFrozenAsync(
                    rule, rule.MockServer, globalDefaults, cancellationToken: cancellationToken);
                // A null projection leaves the response as it was and the rule out of the
                // materialised count.
                if (projection is not null)
                {
                    // Only the body comes from the projection; status code, content type and
                    // headers keep the rule's own values.
                    rule.UpdateResponse(
                        rule.ResponseStatusCode, rule.ResponseContentType, rule.ResponseHeaders,
                        projection.Body);
                    rule.UpdateDynamicSettings(
                        projection.IsDynamic, rule.ConditionalResponsesJson,
                        rule.ErrorSimulation, rule.ErrorSimulationProbability);
                    rule.SetModified(actorUserId);
                    materialised++;
                }
            }
        }

        // One save after the loop, so all re-points, stale marks and responses land together;
        // cache invalidation waits until they are persisted.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Invalidate the projection versions now serving re-pointed rules.
        foreach (var version in staleVersions)
            projectionCache.InvalidateVersion(version);

        logger.LogInformation(
            "Mock rules re-pointed to the pin of environment {EnvironmentName}: {Repointed} re-pointed, {Materialised} materialised",
            env.Name, repointed, materialised);
    }
}
