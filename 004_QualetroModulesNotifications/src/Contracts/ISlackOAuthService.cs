/*
 * Contract for Slack OAuth: build an authorization URL from a state payload, validate the returned
 * state, and exchange a code for a webhook grant.
 */
namespace Qualetro.Modules.Notifications.Contracts;

public interface ISlackOAuthService
{
    bool IsConfigured { get; }
    string BuildAuthorizationUrl(SlackOAuthStatePayload payload);
    SlackOAuthStatePayload ValidateState(string protectedState);
    Task<SlackWebhookGrant> ExchangeCodeAsync(string code, CancellationToken ct = default);
}
