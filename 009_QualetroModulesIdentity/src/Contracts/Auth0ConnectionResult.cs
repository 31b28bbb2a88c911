namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Result of creating an Auth0 SAML connection.
/// </summary>
/// <param name="Auth0ConnectionId">Auth0's internal connection id (e.g. <c>con_abc123</c>).</param>
/// <param name="EntityId">The SP entity id Auth0 will advertise to the IdP.</param>
/// <param name="AcsUrl">The Assertion Consumer Service URL the IdP should POST to.</param>
public record Auth0ConnectionResult(string Auth0ConnectionId, string EntityId, string AcsUrl);
