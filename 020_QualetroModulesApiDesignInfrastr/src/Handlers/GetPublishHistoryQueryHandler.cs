/*
 * Returns one page of publish events for a specification version, newest first, together with the
 * version's total event count and each publisher's public id and name. The project is resolved
 * within the organization, then the specification within that project, then the version within
 * that specification. A missing specification or version raises a not-found error with its own
 * code. Counting and paging run as two separate queries, and publishers are fetched from the
 * identity module in a single batched call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetPublishHistory;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetPublishHistoryQueryHandler : IQueryHandler<GetPublishHistoryQuery, PublishHistoryDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public GetPublishHistoryQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    public async Task<PublishHistoryDto> Handle(GetPublishHistoryQuery request, CancellationToken cancellationToken)
    {
        // The internal project id returned here scopes the specification lookup, so a matching
        // public id in another project is not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // The count covers every event of the version, not just the page, so callers can work out
        // how many pages exist.
        var totalCount = await _dbContext.SpecVersionPublishEvents.AsNoTracking()
            .Where(e => e.SpecVersionId == version.Id)
            .CountAsync(cancellationToken);

        // Paging follows the descending order; for example, Skip 20 and Take 10 yield the 21st to
        // 30th newest events.
        var events = await _dbContext.SpecVersionPublishEvents.AsNoTracking()
            .Where(e => e.SpecVersionId == version.Id)
            .OrderByDescending(e => e.PublishedAt)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(e => new
            {
                e.PublicId,
                e.PublishTarget,
                e.ReleaseNotes,
                e.PublishedAt,
                e.PublishedBy
            })
            .ToListAsync(cancellationToken);

        // Distinct ids mean each publisher is requested once even if they published several events
        // on this page.
        var userIds = events.Select(e => e.PublishedBy).Distinct().ToList();
        var users = await _identityModule.GetUsersByIdsAsync(userIds, cancellationToken);
        var userMap = users.ToDictionary(u => u.Id, u => (u.PublicId, u.Name));

        var items = events.Select(e =>
        {
            // When a publisher is absent from the map, the out tuple keeps its default, so the DTO
            // gets the default public id and name.
            userMap.TryGetValue(e.PublishedBy, out var publisher);
            return new PublishEventDto(
                e.PublicId,
                e.PublishTarget,
                e.ReleaseNotes,
                e.PublishedAt,
                publisher.PublicId,
                publisher.Name
            );
        }).ToList();

        return new PublishHistoryDto(items, totalCount);
    }
}
