namespace Qualetro.Modules.Notifications.Contracts;

/// <summary>
/// What the Slack OAuth state carries through the round trip: the organization and user who
/// started the connection, the origin to return to, and the expiry in Unix seconds.
/// </summary>
public record SlackOAuthStatePayload(
    long OrganizationId,
    long UserId,
    string Origin,
    long ExpiresAtUnix);
