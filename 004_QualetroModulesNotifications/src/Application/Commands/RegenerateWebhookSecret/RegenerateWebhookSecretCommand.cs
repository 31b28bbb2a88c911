/*
 * Command asking for a new secret on one organization's webhook, addressed by its public Guid and
 * answered with a WebhookDetailDto.
 */
using System;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.RegenerateWebhookSecret;

[RequirePermission("notifications:manage")]
public record RegenerateWebhookSecretCommand(
    long OrganizationId,
    Guid WebhookPublicId,
    long ModifierUserId
) : ICommand<WebhookDetailDto>;
