using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Application.Commands.SlackOAuth;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Tenancy;
using ISlackBillingModule = Qualetro.Modules.Billing.Contracts.IBillingModule;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// Finishes the Slack authorization redirect: reconnects an existing Slack webhook of the org with
/// the same channel name, or creates a new org-level one within the plan's webhook limit.
/// </summary>
public class CompleteSlackOAuthCommandHandler : ICommandHandler<CompleteSlackOAuthCommand, SlackOAuthCompletionResult>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ISlackOAuthService _slackOAuth;
    private readonly ISlackBillingModule _billing;
    private readonly ILogger<CompleteSlackOAuthCommandHandler> _logger;

    public CompleteSlackOAuthCommandHandler(
        NotificationsDbContext dbContext,
        ISlackOAuthService slackOAuth,
        ISlackBillingModule billing,
        ILogger<CompleteSlackOAuthCommandHandler> logger)
    {
        _dbContext = dbContext;
        _slackOAuth = slackOAuth;
        _billing = billing;
        _logger = logger;
    }

    public async Task<SlackOAuthCompletionResult> Handle(CompleteSlackOAuthCommand request, CancellationToken cancellationToken)
    {
        // State is validated before the code is exchanged, so a request with bad state never
        // reaches the code exchange.
        var state = _slackOAuth.ValidateState(request.State);
        var grant = await _slackOAuth.ExchangeCodeAsync(request.Code, cancellationToken);

        // Slack is a CALLBACK (browser redirect) with no tenant context — the
        // state-signature + code proof are the authorization. We must read/write
        // the org's Slack config regardless of any ancestor tenant entity, so
        // suppress the tenant query filter while this handler runs.
        using var _ = TenantFilterSuppression.Suppress();

        // Upsert by (org, name): reconnect strictly, rename on a clash.
        var existing = await _dbContext.Webhooks.FirstOrDefaultAsync(
            w => w.OrganizationId == state.OrganizationId
              && w.ProjectId == null
              && w.Name == grant.ChannelName,
            cancellationToken);

        Webhook webhook;
        // Reconnect ONLY when an existing Slack webhook of THIS org has this
        // channel name. An existing non-Slack webhook that happens to share the
        // name keeps its config and a fresh Slack webhook is created instead.
        if (existing is not null
            && existing.Provider == WebhookProvider.Slack)
        {
            existing.Update(
                existing.Name,
                grant.WebhookUrl,
                existing.GetEvents(),
                existing.Description,
                existing.MaxRetries,
                WebhookProvider.Slack);
            existing.SetModified(state.UserId);
            webhook = existing;
            _logger.LogInformation("Slack channel {Channel} reconnected for organization {OrgId}",
                grant.ChannelName, state.OrganizationId);
        }
        else
        {
            // The limit check runs only when a webhook is added; a reconnect reuses a row and is
            // never blocked by the limit. The count covers all the org's webhooks, project-scoped
            // ones included.
            var count = await _dbContext.Webhooks.CountAsync(
                w => w.OrganizationId == state.OrganizationId, cancellationToken);
            await _billing.CheckLimitAsync(state.OrganizationId, "webhooks", count, cancellationToken);

            // A name clash with a non-Slack webhook gets a disambiguated suffix
            // (a connect should never fail over a taken name).
            var name = existing is null
                ? grant.ChannelName
                : await BuildUniqueNameAsync(state.OrganizationId, grant.ChannelName, cancellationToken);

            webhook = Webhook.Create(
                organizationId: state.OrganizationId,
                name: name,
                url: grant.WebhookUrl,
                events: DefaultEvents,
                projectId: null,
                description: $"Connected via Slack ({grant.TeamName})",
                maxRetries: 3,
                isEnabled: true,
                provider: WebhookProvider.Slack);
            webhook.SetCreated(state.UserId);
            _dbContext.Webhooks.Add(webhook);
            _logger.LogInformation("Slack channel {Channel} connected for organization {OrgId}",
                name, state.OrganizationId);
        }

        // Runs inside the suppression scope so the save sees the same unfiltered rows the reads
        // did.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The channel is escaped because it is user-chosen text; the name returned may carry the
        // "(n)" suffix rather than the raw channel name.
        var returnTo = $"{state.Origin.TrimEnd('/')}/settings/messaging"
                       + $"?slack=connected"
                       + $"&channel={Uri.EscapeDataString(webhook.Name)}"
                       + $"&webhook={webhook.PublicId}";
        return new SlackOAuthCompletionResult(returnTo);
    }

    /// <summary>
    /// Returns "base (2)" up to "base (99)", the first not already used among the org's
    /// project-free webhooks. With "ops" and "ops (2)" taken, the result is "ops (3)".
    /// </summary>
    private async Task<string> BuildUniqueNameAsync(long organizationId, string baseName, CancellationToken ct)
    {
        // StartsWith narrows the fetch to names that could collide; exact matching is done in
        // memory below.
        var taken = await _dbContext.Webhooks
            .Where(w => w.OrganizationId == organizationId && w.ProjectId == null
                     && w.Name.StartsWith(baseName))
            .Select(w => w.Name)
            .ToListAsync(ct);

        for (var i = 2; i < 100; i++)
        {
            var candidate = $"{baseName} ({i})";
            if (!taken.Contains(candidate)) return candidate;
        }
        // After 98 taken suffixes, six hex characters of a new GUID make a clash unlikely but not
        // impossible.
        return $"{baseName} ({Guid.NewGuid().ToString("N")[..6]})";
    }

    /// <summary>
    /// Events a new Slack webhook subscribes to; a reconnect keeps the webhook's own events
    /// instead.
    /// </summary>
    private static readonly string[] DefaultEvents =
    [
        "monitor.schema_drift_detected",
        "monitor.incident_opened",
        "monitor.incident_resolved",
        "monitor.recovered",
    ];
}
