/*
 * Builds contributor statistics for one organization from its API design audit entries, grouped
 * per actor. The database does the grouping and counting and returns the 50 actors with the most
 * changes. Percentages are then worked out in memory against that list, and a warning message is
 * raised when the top actor holds more than 80% of those changes.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetContributorAnalytics;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetContributorAnalyticsQueryHandler
    : IQueryHandler<GetContributorAnalyticsQuery, ContributorAnalyticsDto>
{
    private readonly ApiDesignDbContext _dbContext;

    public GetContributorAnalyticsQueryHandler(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<ContributorAnalyticsDto> Handle(
        GetContributorAnalyticsQuery request,
        CancellationToken cancellationToken)
    {
        // Groups on the id and name pair, so one id recorded under two names counts as two
        // contributors; each group gives its entry count, distinct specifications touched and
        // latest CreatedAt.
        var rawData = await _dbContext.ApiDesignAuditEntries
            .AsNoTracking()
            .Where(e => e.OrganizationId == request.OrganizationId)
            .GroupBy(e => new { e.ActorUserId, e.ActorUserName })
            .Select(g => new
            {
                ActorUserId = g.Key.ActorUserId,
                ActorUserName = g.Key.ActorUserName,
                ChangeCount = g.Count(),
                SpecsContributed = g.Select(e => e.ApiSpecificationId).Distinct().Count(),
                LastActivity = g.Max(e => e.CreatedAt)
            })
            .OrderByDescending(c => c.ChangeCount)
            .Take(50)
            .ToListAsync(cancellationToken);

        // An organization with no audit entries gets an empty list and no warning.
        if (rawData.Count == 0)
            return new ContributorAnalyticsDto([], false, null);

        // This total covers only the 50 rows kept, so shares are relative to them; counts 90 and
        // 10 give 90.0 and 10.0.
        var totalChanges = rawData.Sum(c => c.ChangeCount);

        var contributors = rawData.Select(c => new ContributorDto(
            UserName: c.ActorUserName,
            ChangeCount: c.ChangeCount,
            SpecsContributed: c.SpecsContributed,
            ContributionPercentage: totalChanges > 0
                ? Math.Round((double)c.ChangeCount / totalChanges * 100, 1)
                : 0,
            LastActivity: c.LastActivity)).ToList();

        // Single-contributor warning threshold: > 80%
        var hasSingleContributorWarning = contributors.Count > 0
            && contributors[0].ContributionPercentage > 80;

        // Index 0 is the largest contributor because of the descending order; a share of exactly
        // 80.0 raises no warning.
        var warningMessage = hasSingleContributorWarning
            ? $"{contributors[0].ContributionPercentage}% of all changes by {contributors[0].UserName ?? "an unnamed contributor"}"
            : null;

        return new ContributorAnalyticsDto(
            Contributors: contributors,
            HasBusFactorWarning: hasSingleContributorWarning,
            BusFactorWarningMessage: warningMessage);
    }
}
