/*
 * Returns one page of a webhook's delivery records, newest first, along with the total number of
 * deliveries. It first loads the webhook by public ID within the caller's organization, skipping
 * soft-deleted ones, and throws a not-found error if none matches. The webhook's internal ID then
 * filters the deliveries, and its public ID is copied into every DTO.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Queries.GetWebhookDeliveries;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class GetWebhookDeliveriesQueryHandler : IQueryHandler<GetWebhookDeliveriesQuery, WebhookDeliveryListDto>
{
    private readonly NotificationsDbContext _dbContext;

    public GetWebhookDeliveriesQueryHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<WebhookDeliveryListDto> Handle(GetWebhookDeliveriesQuery request, CancellationToken cancellationToken)
    {
        var webhook = await _dbContext.Webhooks
            .AsNoTracking()
            .FirstOrDefaultAsync(w => w.PublicId == request.WebhookPublicId
                && w.OrganizationId == request.OrganizationId
                && !w.IsDeleted, cancellationToken);

        // Because the lookup is scoped to the organization, a webhook that belongs to another
        // organization produces the same not-found error as one that does not exist.
        if (webhook is null)
        {
            throw new NotFoundException("Webhook not found.", "WEBHOOK_NOT_FOUND");
        }

        var query = _dbContext.WebhookDeliveries
            .AsNoTracking()
            .Where(d => d.WebhookId == webhook.Id);

        // The count runs before Skip/Take, so the total covers every delivery of the webhook
        // rather than just this page. For example, with 45 deliveries, Skip 40 and Take 20 return
        // 5 items and a total of 45.
        var totalCount = await query.CountAsync(cancellationToken);

        var deliveries = await query
            .OrderByDescending(d => d.CreatedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        var dtos = deliveries.Select(d => new WebhookDeliveryDto(
            d.PublicId,
            webhook.PublicId,
            d.EventType,
            d.Status.ToString().ToLowerInvariant(),
            d.Attempts,
            d.HttpStatusCode,
            d.ErrorMessage,
            d.RelatedEntityId,
            d.RelatedEntityType,
            d.LastAttemptAt,
            d.DeliveredAt,
            d.CreatedAt)).ToList();

        return new WebhookDeliveryListDto(dtos, totalCount);
    }
}
