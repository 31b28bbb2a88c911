/*
 * Soft-deletes a webhook by calling the entity's Delete method with the deleting user's id, then
 * saves. The lookup is limited to the caller's organization and skips webhooks already marked
 * deleted. So deleting twice, or deleting another organization's webhook, ends in a not-found
 * error. The entity is loaded with tracking, so the changes made by Delete are saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Commands.DeleteWebhook;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class DeleteWebhookCommandHandler
    : ICommandHandler<DeleteWebhookCommand>
{
    private readonly NotificationsDbContext _dbContext;

    public DeleteWebhookCommandHandler(NotificationsDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task Handle(
        DeleteWebhookCommand request,
        CancellationToken cancellationToken)
    {
        var webhook = await _dbContext.Webhooks
            .FirstOrDefaultAsync(w =>
                w.PublicId == request.WebhookPublicId
                && w.OrganizationId == request.OrganizationId
                && !w.IsDeleted, cancellationToken);

        if (webhook == null)
            throw new NotFoundException("Webhook not found.", "WEBHOOK_NOT_FOUND");

        webhook.Delete(request.DeleterUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
