using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSpecQualityAggregate;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Quality;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Org-wide spec-quality aggregate. Latest-snapshot-per-spec average, summed
/// violation counts across those snapshots, count of specs with ≥1 open error. Tenant-scoped
/// through Projects (projects in the org are the spec parents). Org with no specs (or none with
/// snapshots) → neutral baseline so the plan-health scoring carries no penalty.
/// </summary>
public class GetOrgSpecQualityAggregateQueryHandler : IQueryHandler<GetOrgSpecQualityAggregateQuery, OrgSpecQualityAggregateDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetOrgSpecQualityAggregateQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<OrgSpecQualityAggregateDto> Handle(GetOrgSpecQualityAggregateQuery request, CancellationToken cancellationToken)
    {
        // Projects live in a separate context, so the org's project ids are loaded first and then
        // used as an IN filter against spec rows.
        var projectIds = await _projectsDbContext.Projects.AsNoTracking()
            .Where(p => p.OrganizationId == request.OrganizationId && !p.IsDeleted)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        // Returning early avoids running queries with an empty id list.
        if (projectIds.Count == 0)
            return Baseline();

        var specIds = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

        if (specIds.Count == 0)
            return Baseline();

        // Takes only the newest snapshot per spec by CalculatedAt, so older runs never inflate the
        // violation totals. A spec with no snapshots yields no row and adds nothing to the average
        // or the sums.
        var snapshots = await _dbContext.GovernanceSnapshots.AsNoTracking()
            .Where(s => specIds.Contains(s.ApiSpecificationId))
            .GroupBy(s => s.ApiSpecificationId)
            .Select(g => g.OrderByDescending(s => s.CalculatedAt).First())
            .ToListAsync(cancellationToken);

        return new OrgSpecQualityAggregateDto(
            AvgScore: snapshots.Count > 0 ? (int)Math.Round(snapshots.Average(s => s.StyleGuideScore)) : 100,
            TotalSpecs: specIds.Count,
            TotalErrors: snapshots.Sum(s => s.ViolationErrorCount),
            TotalWarnings: snapshots.Sum(s => s.ViolationWarningCount),
            TotalInfos: snapshots.Sum(s => s.ViolationInfoCount),
            SpecsWithErrors: snapshots.Count(s => s.ViolationErrorCount > 0)
        );
    }

    /// <summary>Org with no governed specs -> perfect aggregate so plan health carries no penalty.</summary>
    private static OrgSpecQualityAggregateDto Baseline() => new(100, 0, 0, 0, 0, 0);

    /// <summary>Per-spec 0-100 style-guide score from error/warning/info counts.</summary>
    internal static int ComputeSpecScore(int errorCount, int warningCount, int infoCount)
        => StyleGuideCompliance.Score(errorCount, warningCount, infoCount);
}
