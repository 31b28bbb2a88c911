using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetFindings;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// The project's findings, filtered and paged. Severity sorts critical first, LastSeen and
/// FirstSeen newest and oldest first, Status and Title in their order; ties newest first.
/// </summary>
public sealed class GetFindingsQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, FindingDtoMapper mapper)
    : IQueryHandler<GetFindingsQuery, SecurityFindingListDto>
{
    public async Task<SecurityFindingListDto> Handle(GetFindingsQuery request, CancellationToken cancellationToken)
    {
        // Take is capped at 500 so one request cannot pull every finding of a large project.
        if (request.Skip < 0 || request.Take is < 1 or > 500)
            throw new ValidationException("Skip is at least 0 and Take between 1 and 500.");
        // Refused rather than filtering on a missing user id.
        if (request.AssignedToMe && request.CurrentUserId is null)
            throw ValidationException.ForProperty("CurrentUserId", "AssignedToMe needs the current user.");
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var query = dbContext.Findings.AsNoTracking().Where(f => f.ProjectId == projectId);
        if (request.Status is { } status)
            query = query.Where(f => f.Status == status);
        if (request.Severity is { } severity)
            query = query.Where(f => f.Severity == severity);
        if (!string.IsNullOrWhiteSpace(request.ScannerId))
            query = query.Where(f => f.ScannerId == request.ScannerId);
        // AssignedToUserId and AssignedToMe both apply when both are set. Two different users then
        // give an empty result.
        if (request.AssignedToUserId is { } assignee)
            query = query.Where(f => f.AssignedToUserId == assignee);
        if (request.AssignedToMe)
            query = query.Where(f => f.AssignedToUserId == request.CurrentUserId);
        // Search matches the title or the path. Findings with no path can match on the title only.
        if (!string.IsNullOrWhiteSpace(request.Search))
            query = query.Where(f => f.Title.Contains(request.Search) || (f.Path != null && f.Path.Contains(request.Search)));

        // Counted after filtering but before ordering and paging, so total is every match, not the
        // page size.
        var total = await query.CountAsync(cancellationToken);
        // Id breaks ties so paging stays stable between requests. FirstSeen orders by Id alone,
        // and LastSeen by the latest run id. Any other SortBy value falls back to severity.
        query = request.SortBy switch
        {
            GetFindingsSortBy.FirstSeen => query.OrderBy(f => f.Id),
            GetFindingsSortBy.LastSeen => query.OrderByDescending(f => f.ScanRunId).ThenByDescending(f => f.Id),
            GetFindingsSortBy.Status => query.OrderBy(f => f.Status).ThenByDescending(f => f.Id),
            GetFindingsSortBy.Title => query.OrderBy(f => f.Title).ThenByDescending(f => f.Id),
            _ => query.OrderByDescending(f => f.Severity).ThenByDescending(f => f.Id),
        };
        var findings = await query.Skip(request.Skip).Take(request.Take).ToListAsync(cancellationToken);
        return new SecurityFindingListDto(await mapper.ToDtosAsync(findings, cancellationToken), total, request.Skip, request.Take);
    }
}
