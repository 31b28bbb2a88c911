using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Queries.GetWebhookById;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

/// <summary>
/// One non-deleted webhook of the organization, in the same shape as GetWebhooksQueryHandler's
/// items (no secret); null when there is none.
/// </summary>
public class GetWebhookByIdQueryHandler : IQueryHandler<GetWebhookByIdQuery, WebhookDto?>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetWebhookByIdQueryHandler(NotificationsDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<WebhookDto?> Handle(GetWebhookByIdQuery request, CancellationToken cancellationToken)
    {
        // Matching on the organization as well means a PublicId from another organization, or a
        // deleted webhook, yields null rather than a hit.
        var webhook = await _dbContext.Webhooks
            .AsNoTracking()
            .FirstOrDefaultAsync(w => w.PublicId == request.WebhookPublicId
                && w.OrganizationId == request.OrganizationId
                && !w.IsDeleted, cancellationToken);
        if (webhook is null)
            return null;

        Guid? projectPublicId = null;
        // Projects live in a separate DbContext, so this is a second query, not a join; the id
        // stays null for an org-level webhook and also when the project row is gone.
        if (webhook.ProjectId is { } projectId)
        {
            projectPublicId = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => p.Id == projectId)
                .Select(p => (Guid?)p.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        // The secret is never part of the result; Scope is the lowercased enum name.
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
