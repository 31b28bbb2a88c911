using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.CreateWebhook;

/// <summary>
/// Registers a new outbound webhook endpoint for a Workspace (tenant-scoped via
/// <paramref name="OrganizationId"/>). The handler generates the signing
/// secret, encrypts it at rest, and seeds one (org-wide) or N (project-scoped)
/// <c>WebhookEndpointProject</c> rows. New webhooks are UNverified (default)
/// until ownership of the URL is proven.
/// </summary>
[RequirePermission("notifications:manage")]
public record CreateWebhookCommand(
    long OrganizationId,
    Guid? ProjectPublicId,
    string Name,
    string? Description,
    string Url,
    string[] Events,
    int MaxRetries,
    bool IsEnabled,
    long CreatorUserId,
    WebhookProvider? Provider = null
) : ICommand<WebhookDetailDto>;
