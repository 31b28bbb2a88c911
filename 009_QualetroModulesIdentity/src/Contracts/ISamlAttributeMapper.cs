using System.Collections.Generic;

namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Translates an IdP's raw SAML claim bag into a canonical
/// <see cref="ProvisionedUserProfile"/> using a per-connection JSON mapping.
/// </summary>
public interface ISamlAttributeMapper
{
    /// <summary>
    /// Maps <paramref name="rawClaims"/> to a user profile using
    /// <paramref name="mappingJson"/>.
    /// </summary>
    ProvisionedUserProfile Map(IDictionary<string, string> rawClaims, string? mappingJson);
}
