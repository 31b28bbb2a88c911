/*
 * Sets a webhook's enabled state from the request flag and returns the updated webhook summary.
 * The webhook is loaded tracked, scoped to the organization and excluding soft-deleted rows.
 * Enable or Disable is applied, the modifier is recorded, and the change is saved. The project's
 * public id is then resolved from the projects context when the webhook has a ProjectId.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Notifications.Application.Commands.ToggleWebhook;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class ToggleWebhookCommandHandler : ICommandHandler<ToggleWebhookCommand, WebhookDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ToggleWebhookCommandHandler(
        NotificationsDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<WebhookDto> Handle(ToggleWebhookCommand request, CancellationToken cancellationToken)
    {
        // Tracking is needed here because Enable, Disable and SetModified change the entity that
        // SaveChangesAsync writes.
        var webhook = await _dbContext.Webhooks
            .FirstOrDefaultAsync(w => w.PublicId == request.WebhookPublicId
                && w.OrganizationId == request.OrganizationId
                && !w.IsDeleted, cancellationToken);

        if (webhook is null)
            throw new NotFoundException("Webhook not found.", "WEBHOOK_NOT_FOUND");

        // The flag picks the target state instead of flipping the current one, so repeating the
        // same request leaves IsEnabled unchanged. SetModified still runs and updates ModifiedAt
        // each time.
        if (request.Enable)
            webhook.Enable();
        else
            webhook.Disable();

        webhook.SetModified(request.ModifierUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // If no project row matches, the Guid projection returns Guid.Empty, so projectPublicId is
        // Guid.Empty rather than null.
        Guid? projectPublicId = null;
        if (webhook.ProjectId.HasValue)
        {
            projectPublicId = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == webhook.ProjectId.Value)
                .Select(p => p.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // WebhookDto carries no secret, unlike the detail DTO returned after a secret
        // regeneration. Scope is sent as its lower-case enum name.
        return new WebhookDto(
            webhook.PublicId,
            webhook.Name,
            webhook.Description,
            webhook.Url,
            webhook.GetEvents(),
            webhook.IsEnabled,
            webhook.MaxRetries,
            webhook.Scope.ToString().ToLowerInvariant(),
            projectPublicId,
            webhook.CreatedAt,
            webhook.ModifiedAt,
            webhook.Provider);
    }
}
