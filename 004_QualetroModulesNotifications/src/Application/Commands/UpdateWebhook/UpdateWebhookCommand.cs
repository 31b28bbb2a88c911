/*
 * Describes a request to change one organization's webhook, found by its public Guid, with new
 * name, URL, events, retry limit and modifying user; Provider defaults to null.
 */
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.UpdateWebhook;

[RequirePermission("notifications:manage")]
public record UpdateWebhookCommand(
    long OrganizationId,
    Guid WebhookPublicId,
    string Name,
    string Description,
    string Url,
    string[] Events,
    int MaxRetries,
    long ModifierUserId,
    WebhookProvider? Provider = null)
    : ICommand<WebhookDto>;
