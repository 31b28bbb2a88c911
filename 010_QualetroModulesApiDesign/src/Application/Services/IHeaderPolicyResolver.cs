using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Services;

/// <summary>
/// Resolves authoritative response headers by evaluating HeaderPolicy definitions.
/// Combines explicit ResponseHeader rows with policy-derived headers (custom, rate-limit,
/// CORS, security, cache-control) filtered by per-status applicability.
/// </summary>
public interface IHeaderPolicyResolver
{
    /// <summary>
    /// Resolve the full set of headers (explicit + policy-derived) for a response status.
    /// </summary>
    Task<List<ResolvedHeaderDto>> ResolveHeadersForResponseAsync(
        long specId, long responseId, int statusCode,
        CancellationToken ct = default);

    /// <summary>
    /// Bulk resolve headers for all responses in an endpoint, keyed by status code.
    /// </summary>
    Task<Dictionary<int, List<ResolvedHeaderDto>>> BulkResolveForEndpointAsync(
        long specId, long endpointId,
        CancellationToken ct = default);

    /// <summary>
    /// Bulk resolve headers for all responses in a spec, keyed by ResponseId.
    /// </summary>
    Task<Dictionary<long, List<ResolvedHeaderDto>>> BulkResolveForSpecAsync(
        long specId, CancellationToken ct = default);

    /// <summary>
    /// Invalidate cached policies for a spec.
    /// </summary>
    void InvalidateCache(long specId);

    /// <summary>
    /// Invalidate all cached policies for a project.
    /// </summary>
    void InvalidateCacheForProject(long projectId);

    /// <summary>
    /// Invalidate all cached policies for an organization.
    /// </summary>
    void InvalidateCacheForOrganization(long organizationId);
}
