using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Abstraction over Auth0 Management API operations.
/// </summary>
public interface IAuth0ManagementService
{
    /// <summary>
    /// Triggers an Auth0 password change ticket for the given email address.
    /// </summary>
    Task RequestPasswordChangeAsync(string email, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates an Auth0 SAML enterprise connection.
    /// Returns the Auth0 connection identifier.
    /// </summary>
    Task<Auth0ConnectionResult> CreateSamlConnectionAsync(
        string connectionName,
        string displayName,
        SamlConnectionOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the SAML metadata on an existing Auth0 connection.
    /// </summary>
    Task UpdateSamlConnectionAsync(
        string auth0ConnectionId,
        SamlConnectionOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an Auth0 connection.
    /// </summary>
    Task DeleteConnectionAsync(string auth0ConnectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes the user's sessions so the next browser interaction requires a re-login.
    /// </summary>
    Task RevokeUserSessionsAsync(string auth0UserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the email_verified flag on an Auth0 user.
    /// </summary>
    Task UpdateUserEmailVerifiedAsync(string auth0UserId, bool emailVerified, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the region identifier in the user's Auth0 app_metadata.
    /// </summary>
    Task UpdateUserAppMetadataRegionAsync(
        string auth0UserId,
        Qualetro.Shared.Regions.RegionCode region,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stamps the user's primary org publicid on Auth0 app_metadata.
    /// </summary>
    Task UpdateUserAppMetadataOrgIdAsync(
        string auth0UserId,
        Guid organizationPublicId,
        CancellationToken cancellationToken = default);
}
