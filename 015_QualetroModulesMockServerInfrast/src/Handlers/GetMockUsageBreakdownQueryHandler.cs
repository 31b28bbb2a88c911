/*
 * Builds one organization's mock-request usage report for the current UTC month, split by project.
 * Monthly counts and a seven-day daily series come from usage records, and names and public ids
 * come from the projects database. These are joined in memory by internal project id. The monthly
 * limit comes from the organization's effective billing tier. The clock is an optional
 * TimeProvider that falls back to the system clock.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.MockServer.Application.Queries.GetMockUsageBreakdown;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Infrastructure.Handlers;

/// <summary>
/// Persistence-owning handler for <see cref="GetMockUsageBreakdownQuery"/>.
/// Aggregates usage breakdown across MockUsageRecord (MockServerDbContext) and Project info (ProjectsDbContext).
/// </summary>
public class GetMockUsageBreakdownQueryHandler
    : IQueryHandler<GetMockUsageBreakdownQuery, MockUsageBreakdownDto>
{
    private readonly MockServerDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IBillingModule _billing;
    private readonly TimeProvider _timeProvider;

    public GetMockUsageBreakdownQueryHandler(
        MockServerDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IBillingModule billing,
        TimeProvider? timeProvider = null)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _billing = billing;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<MockUsageBreakdownDto> Handle(GetMockUsageBreakdownQuery request, CancellationToken cancellationToken)
    {
        // Every boundary derives from this single reading, so the month window and the seven-day
        // window agree.
        var nowOffset = _timeProvider.GetUtcNow();
        var now = nowOffset.UtcDateTime;
        // Midnight UTC on day 1; records before it count toward neither totals nor ranking.
        var monthStart     = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var sevenDaysAgo   = now.Date.AddDays(-6); // today + 6 prior = 7 days

        // 1. Get grouped counts
        var projectCounts = await _dbContext.UsageRecords
            .AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId && r.CreatedAt >= monthStart)
            .GroupBy(r => r.ProjectId)
            .Select(g => new { ProjectId = g.Key, Count = g.LongCount() })
            .OrderByDescending(x => x.Count)
            .ToListAsync(cancellationToken);

        // Zero when the organization has no records this month, which makes every share below
        // zero.
        var totalUsed   = projectCounts.Sum(x => x.Count);
        var projectIds  = projectCounts.Select(x => x.ProjectId).ToList();

        // 2. Fetch project metadata
        var projectLookup = new Dictionary<long, (Guid Id, string Name)>();
        // Skips the projects query entirely when there is no usage this month.
        if (projectIds.Count > 0)
        {
            var projects = await _projectsDbContext.Projects
                .AsNoTracking()
                .Where(p => projectIds.Contains(p.Id) && p.OrganizationId == request.OrganizationId)
                .Select(p => new { p.Id, p.PublicId, p.Name })
                .ToListAsync(cancellationToken);

            foreach (var proj in projects)
                projectLookup[proj.Id] = (proj.PublicId, proj.Name);
        }

        // 3. Daily trend per project (last 7 days - shared across all projects)
        var dailyRaw = await _dbContext.UsageRecords
            .AsNoTracking()
            .Where(r => r.OrganizationId == request.OrganizationId && r.CreatedAt >= sevenDaysAgo)
            .GroupBy(r => new { r.ProjectId, Date = r.CreatedAt.Date })
            .Select(g => new { g.Key.ProjectId, g.Key.Date, Count = g.LongCount() })
            .ToListAsync(cancellationToken);

        // Nested by project and then by day; days without records are absent here and become zero
        // in the series.
        var dailyLookup = dailyRaw
            .GroupBy(x => x.ProjectId)
            .ToDictionary(
                g => g.Key,
                g => g.ToDictionary(x => DateOnly.FromDateTime(x.Date), x => x.Count));

        // The dates run oldest first. For example, on March 3 they run from February 25 through
        // March 3, so four of the seven days fall before monthStart.
        var dateRange = Enumerable.Range(0, 7)
            .Select(i => DateOnly.FromDateTime(sevenDaysAgo.AddDays(i)))
            .ToList();

        // 4. Resolve tier dynamically from IBillingModule
        var effectivePlan = await _billing.GetEffectiveTierAsync(request.OrganizationId, cancellationToken);
        var syntheticLimit = (int)effectivePlan.Limits.MaxMockRequestsPerMonth;
        // A tier limit of int.MaxValue marks the plan as unlimited.
        var syntheticIsUnlimited = syntheticLimit == int.MaxValue;

        var dtos = projectCounts.Select(pc =>
        {
            // On a miss, projInfo stays the default tuple, with an empty Guid and a null name.
            projectLookup.TryGetValue(pc.ProjectId, out var projInfo);
            dailyLookup.TryGetValue(pc.ProjectId, out var projectDaily);

            var last7 = dateRange.Select(date =>
                new MockUsageDailyCountDto(date, projectDaily != null && projectDaily.TryGetValue(date, out var c) ? c : 0)
            ).ToList();

            // Missing names become "Unknown Project". The share is rounded to one decimal, so 3 of
            // 8 requests gives 37.5.
            return new MockUsageProjectBreakdownDto(
                projInfo.Id != Guid.Empty ? projInfo.Id : Guid.Empty,
                !string.IsNullOrEmpty(projInfo.Name) ? projInfo.Name : "Unknown Project",
                pc.Count,
                totalUsed > 0 ? Math.Round((double)pc.Count / totalUsed * 100, 1) : 0d,
                last7
            );
        }).ToList();

        // Projects keep the descending monthly-count order from the first query.
        return new MockUsageBreakdownDto(totalUsed, syntheticLimit, syntheticIsUnlimited, dtos);
    }
}
