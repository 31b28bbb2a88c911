/*
 * Replaces the signing secret of an organization's non-deleted webhook and returns the webhook's
 * details together with the new secret value. The webhook is loaded tracked from the notifications
 * context. Its secret is regenerated, the modifier is recorded, and the change is saved. If the
 * webhook is tied to a project, the project's public id is then read from the projects context
 * before the detail DTO is built.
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
using Qualetro.Modules.Notifications.Application.Commands.RegenerateWebhookSecret;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class RegenerateWebhookSecretCommandHandler : ICommandHandler<RegenerateWebhookSecretCommand, WebhookDetailDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public RegenerateWebhookSecretCommandHandler(
        NotificationsDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<WebhookDetailDto> Handle(RegenerateWebhookSecretCommand request, CancellationToken cancellationToken)
    {
        // Matching on OrganizationId and !IsDeleted means a webhook from another organization or a
        // soft-deleted one reports as not found.
        var webhook = await _dbContext.Webhooks
            .FirstOrDefaultAsync(w => w.PublicId == request.WebhookPublicId
                && w.OrganizationId == request.OrganizationId
                && !w.IsDeleted, cancellationToken);

        if (webhook is null)
            throw new NotFoundException("Webhook not found.", "WEBHOOK_NOT_FOUND");

        // The value RegenerateSecret returns is what goes into the DTO. It is captured here
        // because the handler builds the response from this variable, not from a later read.
        var newSecret = webhook.RegenerateSecret();
        webhook.SetModified(request.ModifierUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The project lookup runs after the save and on a separate context, so it does not affect
        // the update. If no project row matches, the Guid projection yields Guid.Empty, which is
        // stored rather than null.
        Guid? projectPublicId = null;
        if (webhook.ProjectId.HasValue)
        {
            projectPublicId = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == webhook.ProjectId.Value)
                .Select(p => p.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // Scope is sent as its enum member name in lower case.
        return new WebhookDetailDto(
            webhook.PublicId,
            webhook.Name,
            webhook.Description,
            webhook.Url,
            newSecret,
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
