using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Composes the runtime response for a live-draft mock rule: walks the live spec's
/// <c>DraftResponse</c> rows for an endpoint and maps them onto the existing
/// <c>MockRule</c> fields that <c>MockRuleExecutor</c> already knows how to render.
///
/// The projection is per-status; the executor's <c>FindResponseConfig</c> chooses which
/// status to serve based on rule + request. The frozen path uses the sibling
/// <see cref="MaterializeFrozenAsync"/> overload, which swaps the per-status columns
/// on the (already frozen) <c>MockRule</c> instead of overlaying from DraftResponse.
/// </summary>
public interface ILiveDraftMockProjector
{
    /// <summary>
    /// Live path: overlays the spec's current DraftResponse rows onto the rule per status, so edits
    /// to the draft show up without re-freezing the rule. The executor still picks which status is
    /// served. Unlike the frozen overload, this path also uses the mock server and org defaults
    /// passed in.
    /// </summary>
    Task<LiveDraftProjection?> ProjectAsync(
        MockRule rule,
        Qualetro.Modules.MockServer.Domain.Entities.MockServer mockServer,
        OrgMockServerDefaults? orgDefaults,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Frozen-path projection: pull live <c>DraftResponse</c> rows for the rule's
    /// endpoint, override the per-status columns on a shallow-copied <c>MockRule</c>,
    /// finalise (default fallbacks, header merge, default-status). Doesn't touch
    /// scenarios/mockServer/orgDefaults — those are reached through TierContext.
    ///
    /// <para><paramref name="prefetchedProjections"/>: when supplied, the per-endpoint
    /// <c>GetProjectionAsync</c> call is skipped and the lookup is taken from this
    /// map directly (keyed by endpointId, with the projection's Id used as the
    /// hydration key so its component rows can be found in the existing caches).
    /// Used by <c>PreloadRoutingTableAsync</c> to batch-load every RuleToRun=Last
    /// endpoint's projection in one round-trip via
    /// <c>IApiDesignModule.GetProjectionsForEndpointsAsync</c>.</para>
    /// </summary>
    Task<LiveDraftProjection?> MaterializeFrozenAsync(
        MockRule rule,
        Qualetro.Modules.MockServer.Domain.Entities.MockServer mockServer,
        OrgMockServerDefaults? orgDefaults,
        IReadOnlyDictionary<long, DraftResponseProjectionDto>? prefetchedProjections = null,
        CancellationToken cancellationToken = default);
}
