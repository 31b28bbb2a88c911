using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Queries.GetWebhookDeliveries;

/// <summary>
/// One page of a webhook's delivery attempts, newest first, with the total count. The webhook is
/// addressed by public id within OrganizationId.
/// </summary>
[RequirePermission("notifications:read")]
public record GetWebhookDeliveriesQuery(
    long OrganizationId,
    Guid WebhookPublicId,
    int Skip = 0,
    int Take = 50
) : IQuery<WebhookDeliveryListDto>;
