/*
 * Returns one page of scheduled publishes for a single spec version, along with the total count.
 * It first turns the project public id and organization into the project's internal id. It then
 * finds the spec inside that project and the version inside that spec, throwing NotFoundException
 * if either is missing. Next it filters by status, counts the matches, reads the page and adds
 * each creator's public id and name from the identity module.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetScheduledPublishes;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetScheduledPublishesQueryHandler : IQueryHandler<GetScheduledPublishesQuery, ScheduledPublishListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IIdentityModule _identityModule;

    public GetScheduledPublishesQueryHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _identityModule = identityModule;
    }

    public async Task<ScheduledPublishListDto> Handle(GetScheduledPublishesQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The spec must belong to the resolved project, so a spec public id from another project
        // is treated as not found.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The version must belong to the spec found above, not just match the version public id.
        var version = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (version is null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        var query = _dbContext.ScheduledPublishes.AsNoTracking()
            .Where(s => s.SpecVersionId == version.Id);

        // Build status filter list
        var statusFilter = new List<Domain.Enums.ScheduledPublishStatus>
        {
            Domain.Enums.ScheduledPublishStatus.Pending
        };

        // Executed and Cancelled entries are added to the filter only when their flags are set,
        // alongside the Pending entries that are always included.
        if (request.IncludeExecuted)
            statusFilter.Add(Domain.Enums.ScheduledPublishStatus.Executed);

        if (request.IncludeCancelled)
        {
            statusFilter.Add(Domain.Enums.ScheduledPublishStatus.Cancelled);
        }

        // Pending is always in the list, so the filter is never empty and pending entries are
        // returned whatever the flags say.
        query = query.Where(s => statusFilter.Contains(s.Status));

        // The count runs before Skip and Take, so it covers every match. For example, 25 matches
        // with Skip 0 and Take 10 give 10 items and a total of 25.
        var total = await query.CountAsync(cancellationToken);

        // Entries are sorted by ScheduledFor, latest first, before paging, so the same Skip and
        // Take give a stable slice in that order.
        var scheduledPublishes = await query
            .OrderByDescending(s => s.ScheduledFor)
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.PublicId,
                s.PublishTarget,
                s.ReleaseNotes,
                s.ScheduledFor,
                s.Status,
                s.CreatedAt,
                s.CreatedBy,
                s.ExecutedAt,
                s.CancelledAt,
                s.FailureReason,
            })
            .ToListAsync(cancellationToken);

        // Resolve creator details
        var creatorLongIds = scheduledPublishes
            .Where(s => s.CreatedBy.HasValue)
            .Select(s => s.CreatedBy!.Value)
            .Distinct()
            .ToList();

        // The identity call is skipped when no row on the page has a CreatedBy value, including
        // when the page is empty.
        var users = creatorLongIds.Count > 0
            ? await _identityModule.GetUsersByIdsAsync(creatorLongIds, cancellationToken)
            : [];

        // The map is keyed by internal user id, which lets each row look up its creator's public
        // id and name.
        var userMap = users.ToDictionary(u => u.Id, u => (u.PublicId, u.Name));

        var items = scheduledPublishes.Select(s =>
        {
            // If CreatedBy is null or no user came back for it, the creator id stays Guid.Empty
            // and the name stays null.
            var createdById = Guid.Empty;
            string? createdByName = null;

            if (s.CreatedBy.HasValue && userMap.TryGetValue(s.CreatedBy.Value, out var creator))
            {
                createdById = creator.PublicId;
                createdByName = creator.Name;
            }

            return new ScheduledPublishDto(
                s.PublicId,
                s.PublishTarget,
                s.ReleaseNotes,
                s.ScheduledFor,
                s.Status,
                s.CreatedAt,
                createdById,
                createdByName,
                s.ExecutedAt,
                s.CancelledAt,
                s.FailureReason);
        }).ToList();

        return new ScheduledPublishListDto(items, total);
    }
}
