using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Queries.GetScanRuns;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>The project's runs, newest first, one page at a time (pages from 1, at most 100 a page).</summary>
public sealed class GetScanRunsQueryHandler(SecurityDbContext dbContext, ProjectsDbContext projectsDbContext)
    : IQueryHandler<GetScanRunsQuery, ScanRunListDto>
{
    public async Task<ScanRunListDto> Handle(GetScanRunsQuery request, CancellationToken cancellationToken)
    {
        // Page is 1-based: page 3 with size 20 skips 40 runs. PageSize is capped at 100.
        if (request.Page < 1 || request.PageSize is < 1 or > 100)
            throw new ValidationException("Page starts at 1 and PageSize is between 1 and 100.");
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var query = dbContext.ScanRuns.AsNoTracking().Where(r => r.ProjectId == projectId);
        if (request.ScanProfilePublicId is { } profileId)
            query = query.Where(r => r.ScanProfilePublicId == profileId);
        if (request.Status is { } status)
            query = query.Where(r => r.Status == status);

        // Counted after filtering but before paging.
        var total = await query.CountAsync(cancellationToken);
        // Id descending stands for newest first.
        var runs = await query.OrderByDescending(r => r.Id)
            .Skip((request.Page - 1) * request.PageSize).Take(request.PageSize)
            .ToListAsync(cancellationToken);
        // Open counts for this page's runs only, in one grouped query rather than one query per
        // run.
        var runIds = runs.Select(r => r.Id).ToList();
        var open = await dbContext.Findings.AsNoTracking()
            .Where(f => runIds.Contains(f.ScanRunId) && (f.Status == FindingStatus.Open || f.Status == FindingStatus.InProgress))
            .GroupBy(f => f.ScanRunId).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, cancellationToken);

        // A run with no open findings has no group, so GetValueOrDefault gives it 0.
        return new ScanRunListDto(runs.Select(r => r.ToDto(open.GetValueOrDefault(r.Id))).ToList(), total, request.Page, request.PageSize);
    }
}
