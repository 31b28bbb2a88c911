using Qualetro.Modules.MockServer.Domain.Entities;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Per-org cache of projected live-draft mock responses, keyed by LIVE endpoint id.
/// Avoids running the JSON-parse / reassemble / faker-strip pipeline on every
/// request — only on first hit per endpoint or after a publish/schemas mutation.
///
/// Lifecycle:
/// - Miss → caller projects from <c>DraftResponse.SelectedJson</c> + faker/fixture
///   sidecars, then SetLive() with the resulting projection.
/// - SetNotLive() is called when projection produced no schema (so the next request
///   short-circuits to the static fallback without re-projecting).
/// - InvalidateVersion() called from publish/reject/tag-update/archive in the
///   Design module — wipes every cache row stamped with that spec-version id.
///
/// The spec-version id is the design-module's <c>SpecVersion.Id</c>, NOT the
/// MockServer module's <c>VirtualVersion.Id</c>.
/// </summary>
public interface ILiveDraftProjectionCache
{
    /// <summary>Returns the cached entry, or null on miss (caller should project + populate).</summary>
    CachedLiveProjection? Get(long endpointId);

    /// <summary>Cache a live-spec hit. The projection is owned by the cache after this call.</summary>
    void SetLive(long endpointId, long specVersionId, LiveDraftProjection projection);

    /// <summary>Cache a "no projection" miss so the next request short-circuits without re-projecting.</summary>
    void SetNotLive(long endpointId);

    /// <summary>Drop every cache row stamped with this spec-version id (or NotLive rows ≤ that id).</summary>
    void InvalidateVersion(long specVersionId);
}
