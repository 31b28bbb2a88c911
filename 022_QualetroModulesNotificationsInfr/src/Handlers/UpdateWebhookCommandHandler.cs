/*
 * Updates one of an organization's webhooks and returns its current state. The webhook is looked
 * up by public id within the organization and must not be soft-deleted; otherwise a not-found
 * error is thrown. Its fields are then replaced, the modifier is recorded and the change is saved.
 * The webhook holds only an internal project id, so the project's public id for the response is
 * read through the projects module's own context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Commands.UpdateWebhook;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class UpdateWebhookCommandHandler
    : ICommandHandler<UpdateWebhookCommand, WebhookDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdateWebhookCommandHandler(
        NotificationsDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<WebhookDto> Handle(
        UpdateWebhookCommand request,
        CancellationToken cancellationToken)
    {
        var webhook = await _dbContext.Webhooks.FirstOrDefaultAsync(
            w => w.PublicId == request.WebhookPublicId && w.OrganizationId == request.OrganizationId && !w.IsDeleted,
            cancellationToken);

        if (webhook is null)
        {
            throw new NotFoundException("Webhook not found.", "WEBHOOK_NOT_FOUND");
        }

        webhook.Update(
            request.Name,
            request.Url,
            request.Events,
            request.Description,
            request.MaxRetries,
            request.Provider);
        // Recorded before saving, so the modifier is stored in the same write as the field
        // changes.
        webhook.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        Guid? projectPublicId = null;
        // When the webhook has no project id, the response leaves the project field null and the
        // second query is skipped.
        if (webhook.ProjectId.HasValue)
        {
            projectPublicId = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == webhook.ProjectId.Value)
                .Select(p => p.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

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
