/*
 * Command asking to enable a webhook when Enable is true or disable it when false, answered with a
 * WebhookDto.
 */
using System;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.ToggleWebhook;

[RequirePermission("notifications:manage")]
public record ToggleWebhookCommand(
    long OrganizationId,
    Guid WebhookPublicId,
    bool Enable,
    long ModifierUserId
) : ICommand<WebhookDto>;
