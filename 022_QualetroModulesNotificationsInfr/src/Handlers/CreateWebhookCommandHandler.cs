/*
 * Creates a webhook for an organization and returns its details. It first counts the
 * organization's existing webhooks and passes that count to the billing module's limit check. If a
 * project public id is given, it resolves that id to the project's internal id within the same
 * organization. It then builds the entity, stamps the creator, saves it and maps it to a detail
 * DTO. The count is taken before the new row is added, so the limit check sees only webhooks that
 * already exist.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Notifications.Application.Commands.CreateWebhook;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Domain.Entities;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class CreateWebhookCommandHandler
    : ICommandHandler<CreateWebhookCommand, WebhookDetailDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBillingModule _billing;

    public CreateWebhookCommandHandler(
        NotificationsDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBillingModule billing)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _billing = billing;
    }

    public async Task<WebhookDetailDto> Handle(
        CreateWebhookCommand request,
        CancellationToken cancellationToken)
    {
        // Counts every webhook row of the organization, so a first webhook is checked with a count
        // of 0.
        var currentCount = await _dbContext.Webhooks
            .CountAsync(w => w.OrganizationId == request.OrganizationId, cancellationToken);

        await _billing.CheckLimitAsync(
            request.OrganizationId,
            "webhooks",
            currentCount,
            cancellationToken);

        long? projectId = null;
        Guid? projectPublicId = null;

        // Without a project public id, both ids stay null. With one, the project must belong to
        // the requesting organization, so another organization's project gets the same not-found
        // error as a missing one.
        if (request.ProjectPublicId.HasValue)
        {
            var project = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.PublicId == request.ProjectPublicId.Value
                    && p.OrganizationId == request.OrganizationId)
                .Select(p => new { p.Id, p.PublicId })
                .FirstOrDefaultAsync(cancellationToken);

            if (project is null)
                throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

            projectId = project.Id;
            projectPublicId = project.PublicId;
        }

        var webhook = Webhook.Create(
            request.OrganizationId,
            request.Name,
            request.Url,
            request.Events,
            projectId,
            request.Description,
            request.MaxRetries,
            request.IsEnabled,
            request.Provider);

        // The creator is stamped before Add and SaveChangesAsync, so it is written in the same
        // insert.
        webhook.SetCreated(request.CreatorUserId);
        _dbContext.Webhooks.Add(webhook);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Echoes the project public id resolved above, since the entity holds only the internal
        // project id. Scope is sent as its enum name in lower case.
        return new WebhookDetailDto(
            webhook.PublicId,
            webhook.Name,
            webhook.Description,
            webhook.Url,
            webhook.Secret,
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
