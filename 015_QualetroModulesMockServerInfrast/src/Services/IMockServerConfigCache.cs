using Qualetro.Modules.MockServer.Domain.Entities;
using ApiDesignModels = Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Cached read access to mock server configuration, so the hot request path avoids hitting the
/// database on every call.
/// </summary>
public interface IMockServerConfigCache
{
    /// <summary>
    /// Lookup is by the public mock code. Null means no mock server matches that code.
    /// </summary>
    Task<Qualetro.Modules.MockServer.Domain.Entities.MockServer?> GetMockServerWithRulesAsync(string mockCode, CancellationToken ct = default);
    Task<MockSpecRoutingInfo?> GetSpecRoutingInfoAsync(long projectId, CancellationToken ct = default);
    /// <summary>
    /// Resolves a caller-supplied version identifier against a spec; null means it does not
    /// resolve.
    /// </summary>
    Task<ApiDesignModels.ResolvedVersionDto?> GetResolvedVersionAsync(long specId, string versionIdentifier, CancellationToken ct = default);

    /// <summary>
    /// Returns the org-level MockServer behaviour defaults. A response of <c>null</c> means
    /// "no defaults configured", and callers must behave identically to pre-feature code.
    /// </summary>
    Task<OrgMockServerDefaults?> GetOrgDefaultsAsync(long organizationId, CancellationToken ct = default);
}
