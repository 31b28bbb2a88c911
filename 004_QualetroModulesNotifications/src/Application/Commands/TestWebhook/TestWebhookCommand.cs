/*
 * Command asking to test one organization's webhook, addressed by its public Guid, and answered
 * with a WebhookDeliveryDto.
 */
using System;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.TestWebhook;

[RequirePermission("notifications:manage")]
public record TestWebhookCommand(
    long OrganizationId,
    Guid WebhookPublicId,
    long UserId
) : ICommand<WebhookDeliveryDto>;
