using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.SlackOAuth;

/// <summary>
/// Completes the Slack OAuth flow once Slack redirects back with an authorization
/// code. Anonymous: the signed <see cref="State"/> token carries the organization
/// binding and is what authenticates this call.
/// </summary>
[AllowAnonymousRequest("Slack OAuth callback: the signed state token carries the org binding and is the authentication.")]
public record CompleteSlackOAuthCommand(string? Code, string? State) : ICommand<SlackOAuthCompletionResult>;

/// <summary>
/// Outcome of completing the Slack OAuth callback: the URL for the final redirect.
/// </summary>
public record SlackOAuthCompletionResult(string RedirectUrl);
