/*
 * Lists an organization's non-deleted webhooks, newest first, one page at a time with a total
 * count. When a project public ID is given, it is resolved through the projects database and only
 * that project's webhooks are listed. Otherwise only organization-level webhooks, which have no
 * project, are returned. The project internal IDs on the page are then mapped back to public IDs
 * in one batched lookup before the DTOs are built.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Notifications.Application.Queries.GetWebhooks;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Modules.Notifications.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Infrastructure.Handlers;

public class GetWebhooksQueryHandler : IQueryHandler<GetWebhooksQuery, WebhookListDto>
{
    private readonly NotificationsDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetWebhooksQueryHandler(NotificationsDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<WebhookListDto> Handle(GetWebhooksQuery request, CancellationToken cancellationToken)
    {
        var query = _dbContext.Webhooks
            .AsNoTracking()
            .Where(w => w.OrganizationId == request.OrganizationId && !w.IsDeleted);

        if (request.ProjectPublicId.HasValue)
        {
            var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId.Value, request.OrganizationId, cancellationToken);
            query = query.Where(w => w.ProjectId == projectId);
        }
        else
        {
            // Without a project ID this filters for webhooks whose project is null, so
            // project-scoped webhooks are left out rather than all webhooks being listed.
            query = query.Where(w => w.ProjectId == null);
        }

        // The count runs before paging, so the total reflects every matching webhook and not only
        // this page.
        var totalCount = await query.CountAsync(cancellationToken);

        var webhooks = await query
            .OrderByDescending(w => w.CreatedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .ToListAsync(cancellationToken);

        // Resolve project internal IDs to public IDs for DTO
        var projectIds = webhooks
            .Where(w => w.ProjectId.HasValue)
            .Select(w => w.ProjectId!.Value)
            .Distinct()
            .ToList();

        // The projects query is skipped when no webhook on the page has a project. In the
        // organization-level branch every ProjectId is null, so the map is always empty there.
        var projectMap = projectIds.Count > 0
            ? await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => projectIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.PublicId, cancellationToken)
            : new Dictionary<long, Guid>();

        var dtos = webhooks.Select(w => new WebhookDto(
            w.PublicId,
            w.Name,
            w.Description,
            w.Url,
            w.GetEvents(),
            w.IsEnabled,
            w.MaxRetries,
            w.Scope.ToString().ToLowerInvariant(),
            w.ProjectId.HasValue && projectMap.TryGetValue(w.ProjectId.Value, out var publicId) ? publicId : null,
            w.CreatedAt,
            w.ModifiedAt,
            w.Provider)).ToList();

        return new WebhookListDto(dtos, totalCount);
    }
}
