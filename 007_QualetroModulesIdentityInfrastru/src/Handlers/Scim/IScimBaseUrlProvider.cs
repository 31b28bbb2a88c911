using Qualetro.Modules.Identity.Infrastructure.Configuration;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>
/// Resolves the public SCIM base URL for an organization.
/// </summary>
public interface IScimBaseUrlProvider
{
    /// <summary>
    /// Returns the SCIM root for the organization identified by this slug.
    /// </summary>
    string GetBaseUrl(string organizationSlug);
}
