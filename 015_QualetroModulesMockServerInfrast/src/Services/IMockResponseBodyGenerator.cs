namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Resolves the canonical schema example response body for a given endpoint, mirroring the
/// mock server's own draft → latest-version fallback chain (DraftEndpoint first, then
/// EndpointVersion of the version currently flagged IsLatest). Archived versions are excluded by
/// the IsLatest filter so a stale spec can never contribute an example.
///
/// <para>Resolution scoping is intentionally simple:
/// Org → (via owning ApiProject) → LinkedApiOrganizationId + current LinkedApiProjectId + LinkedLiveSpecVersionId.
/// If the linked project is ApiDesign, the draft/live lookup is scoped to that master spec; if it is
/// Routing, the same columns identify the target live API project.</para>
///
/// <para>Callers that run with <c>HasQueryFilter(TenantFilter)</c> suppressed (e.g. the smart-mock
/// engine's runtime path, which intentionally allows cross-org read-through for Routing mock
/// servers) must wrap this call in <c>eDbContext.DisableOrganizationFilter</c> so the lookup
/// succeeds even when the caller's organization differs from the mock server's owner.</para>
/// </summary>
public interface IMockResponseBodyGenerator
{
    /// <summary>
    /// Returns null when no draft or latest-version example can be found for the endpoint. Callers
    /// that suppress the tenant filter must disable the organization filter around this call, or
    /// cross-org lookups will come back empty.
    /// </summary>
    Task<string?> GenerateForEndpointAsync(
        long endpointId,
        Qualetro.Modules.MockServer.Domain.Entities.MockServer mockServer,
        CancellationToken cancellationToken = default);
}
