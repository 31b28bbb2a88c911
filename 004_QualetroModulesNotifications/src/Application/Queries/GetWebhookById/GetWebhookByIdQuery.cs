using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Queries.GetWebhookById;

/// <summary>
/// One webhook of the organization, addressed by its public id; null when the organization holds
/// no such (non-deleted) webhook. The result carries no signing secret.
/// </summary>
[RequirePermission("notifications:read")]
public record GetWebhookByIdQuery(
    long OrganizationId,
    Guid WebhookPublicId
) : IQuery<WebhookDto?>;
