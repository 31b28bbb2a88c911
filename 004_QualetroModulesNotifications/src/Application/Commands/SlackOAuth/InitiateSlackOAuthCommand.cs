using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.SlackOAuth;

/// <summary>
/// Starts the Slack OAuth flow for an organization. Requires notifications:manage.
/// </summary>
[RequirePermission("notifications:manage")]
public record InitiateSlackOAuthCommand(long OrganizationId, long UserId, string Origin)
    : ICommand<SlackOAuthInitiationResult>;

/// <summary>
/// The Slack authorize URL the client should navigate to.
/// </summary>
public record SlackOAuthInitiationResult(string AuthorizationUrl);
