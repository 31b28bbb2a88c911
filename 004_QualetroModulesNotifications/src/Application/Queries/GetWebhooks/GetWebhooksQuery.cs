using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Queries.GetWebhooks;

/// <summary>
/// Lists the organization's webhooks, one page at a time. With a ProjectPublicId only that
/// project's webhooks are listed; without one, only the organization-level webhooks.
/// </summary>
[RequirePermission("notifications:read")]
public record GetWebhooksQuery(
    long OrganizationId,
    Guid? ProjectPublicId = null,
    int Skip = 0,
    int Take = 50
) : IQuery<WebhookListDto>;
