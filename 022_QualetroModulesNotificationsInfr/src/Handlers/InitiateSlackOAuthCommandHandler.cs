/*
 * Packs the organization, user and origin together with an expiry into the OAuth state, then hands
 * it to the Slack OAuth service, which builds the URL. No awaiting happens here, so the result is
 * wrapped in an already completed task.
 */
using Qualetro.Modules.Notifications.Application.Commands.SlackOAuth;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Builds a time-limited state payload and the Slack consent URL the
/// frontend redirects the user to.
/// </summary>
public class InitiateSlackOAuthCommandHandler : ICommandHandler<InitiateSlackOAuthCommand, SlackOAuthInitiationResult>
{
    /// <summary>
    /// The expiry is stored as Unix seconds ten minutes after now, so a request at 1,000,000 s gets
    /// an expiry of 1,000,600.
    /// </summary>
    private static readonly TimeSpan StateLifetime = TimeSpan.FromMinutes(10);

    private readonly ISlackOAuthService _slackOAuth;

    public InitiateSlackOAuthCommandHandler(ISlackOAuthService slackOAuth)
    {
        _slackOAuth = slackOAuth;
    }

    public Task<SlackOAuthInitiationResult> Handle(InitiateSlackOAuthCommand request, CancellationToken cancellationToken)
    {
        var payload = new SlackOAuthStatePayload(
            request.OrganizationId,
            request.UserId,
            request.Origin,
            DateTimeOffset.UtcNow.Add(StateLifetime).ToUnixTimeSeconds());

        var authorizeUrl = _slackOAuth.BuildAuthorizationUrl(payload);
        return Task.FromResult(new SlackOAuthInitiationResult(authorizeUrl));
    }
}
