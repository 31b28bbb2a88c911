namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// A mock rule's response body composed from the spec's draft response: the body to serve and
/// whether it holds template expressions rendered per request.
/// </summary>
public record LiveDraftProjection(string Body, bool IsDynamic);

/// <summary>
/// One entry of <see cref="ILiveDraftProjectionCache"/>: a live projection stamped with the
/// spec-version id it came from, or a "not live" marker (no projection, no version).
/// </summary>
public record CachedLiveProjection(bool IsLive, long? SpecVersionId, LiveDraftProjection? Projection);
