/*
 * Sends a test delivery for an organization's non-deleted webhook and returns the resulting
 * delivery record. The webhook is read untracked by public id and organization. Its internal id is
 * passed to the delivery service, which returns a delivery id. That delivery row is then re-read
 * from the notifications context and mapped into a DTO alongside the webhook's public id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Notifications.Application.Commands.TestWebhook;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Notifications.Infrastructure.Services;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class TestWebhookCommandHandler : ICommandHandler<TestWebhookCommand, WebhookDeliveryDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly IWebhookDeliveryService _webhookDeliveryService;

    public TestWebhookCommandHandler(
        NotificationsDbContext dbContext,
        IWebhookDeliveryService webhookDeliveryService)
    {
        _dbContext = dbContext;
        _webhookDeliveryService = webhookDeliveryService;
    }

    public async Task<WebhookDeliveryDto> Handle(TestWebhookCommand request, CancellationToken cancellationToken)
    {
        // AsNoTracking is enough because the handler only reads the webhook's ids here and never
        // saves it.
        var webhook = await _dbContext.Webhooks
            .AsNoTracking()
            .FirstOrDefaultAsync(w => w.PublicId == request.WebhookPublicId
                && w.OrganizationId == request.OrganizationId
                && !w.IsDeleted, cancellationToken);

        if (webhook is null)
            throw new NotFoundException("Webhook not found.", "WEBHOOK_NOT_FOUND");

        // The returned id is an internal key, which the query below uses to fetch the stored
        // outcome: status, attempts, HTTP code and error.
        var deliveryId = await _webhookDeliveryService.SendTestWebhookAsync(webhook.Id, cancellationToken);

        var delivery = await _dbContext.WebhookDeliveries
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == deliveryId, cancellationToken);

        // The null-forgiving operator assumes the delivery service has saved the row by the time
        // it returns. If the row is missing, the first member access throws
        // NullReferenceException. Status is converted to its lower-case enum name.
        return new WebhookDeliveryDto(
            delivery!.PublicId,
            webhook.PublicId,
            delivery.EventType,
            delivery.Status.ToString().ToLowerInvariant(),
            delivery.Attempts,
            delivery.HttpStatusCode,
            delivery.ErrorMessage,
            delivery.RelatedEntityId,
            delivery.RelatedEntityType,
            delivery.LastAttemptAt,
            delivery.DeliveredAt,
            delivery.CreatedAt);
    }
}
