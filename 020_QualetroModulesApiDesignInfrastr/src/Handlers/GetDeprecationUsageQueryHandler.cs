/*
 * Reports how much a deprecated spec version or endpoint is still being called. Handle resolves
 * the project, then the specification inside it, then the target entity, and then looks for that
 * entity's live deprecation plan. With no live plan it returns an empty, stable result. Otherwise
 * it loads the plan's daily usage logs for the requested window in date order. From them the
 * private helpers derive totals, a trend, the top five consumers, migration progress against the
 * plan's earliest log, and a zero-usage flag.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data; using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetDeprecationUsageQueryHandler : IQueryHandler<GetDeprecationUsageQuery, DeprecationUsageDto>
{
    private readonly ApiDesignDbContext _dbContext; private readonly ProjectsDbContext _projectsDbContext;

    public GetDeprecationUsageQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    { _dbContext = dbContext; _projectsDbContext = projectsDbContext; }

    public async Task<DeprecationUsageDto> Handle(GetDeprecationUsageQuery request, CancellationToken cancellationToken)
    {
        // The project is resolved first so that the specification lookup is scoped to it. A
        // specification from another project gives SPEC_NOT_FOUND.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Resolve exact entity
        long entityId;
        // Any entity type other than exactly "specVersion" is looked up as an endpoint, and
        // soft-deleted endpoints are not matched.
        if (request.EntityType == "specVersion")
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.PublicId == request.EntityPublicId && v.ApiSpecificationId == spec.Id)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
            entityId = version.Id;
        }
        else
        {
            var endpoint = await _dbContext.Endpoints
                .Where(e => e.PublicId == request.EntityPublicId && e.ApiSpecificationId == spec.Id && !e.IsDeleted)
                .Select(e => new { e.Id })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
            entityId = endpoint.Id;
        }

        // Find active plan for this entity
        var plan = await _dbContext.DeprecationPlans
            .Where(d => d.EntityType == request.EntityType && d.EntityId == entityId
                && d.Phase != DeprecationPhase.Retired && d.Phase != DeprecationPhase.Cancelled && d.Phase != DeprecationPhase.Rejected)
            .FirstOrDefaultAsync(cancellationToken);

        // With no live plan (only retired, cancelled or rejected ones), the result is empty and zero
        // usage is reported as true.
        if (plan is null)
            return new DeprecationUsageDto([], 0, 0, "stable", [], null, true);

        // Query usage logs for the requested time range
        var fromDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-request.DaysBack));
        // Date order matters here: the trend halves, the last-log migration figure and TakeLast in
        // IsZeroUsageForDays all depend on it.
        var logs = await _dbContext.DeprecationUsageLogs
            .AsNoTracking()
            .Where(l => l.DeprecationPlanId == plan.Id && l.Date >= fromDate)
            .OrderBy(l => l.Date)
            .ToListAsync(cancellationToken);

        // Build time-series
        var dataPoints = logs.Select(l => new UsageDataPoint(l.Date, l.RequestCount, l.UniqueConsumerCount)).ToList();
        var totalRequests = logs.Sum(l => l.RequestCount);
        // This is the largest single-day unique count, not a sum over days. The nullable cast
        // makes Max over no logs give null, and so 0, instead of throwing.
        var uniqueConsumers = logs.Max(l => (int?)l.UniqueConsumerCount) ?? 0;

        // Calculate trend
        var trend = CalculateTrend(logs);

        // Aggregate top consumers from all logs
        var topConsumers = AggregateTopConsumers(logs);

        // Calculate migration progress
        double? migrationProgress = null;
        // This query has no date filter, so the baseline is the plan's first recorded day even
        // when that day lies before the requested window.
        var initialLog = await _dbContext.DeprecationUsageLogs
            .AsNoTracking()
            .Where(l => l.DeprecationPlanId == plan.Id)
            .OrderBy(l => l.Date)
            .FirstOrDefaultAsync(cancellationToken);
        if (initialLog is not null && initialLog.RequestCount > 0 && logs.Count > 0)
        {
            // Only the latest day is compared with the baseline. For example, an initial 200 and a
            // latest 50 give 1 - 50/200 = 0.75. A latest count above the initial one would go
            // negative and is clamped to 0.
            var currentWindowTotal = logs.LastOrDefault()?.RequestCount ?? 0;
            // Migration progress = 1 - (current usage / initial usage)
            migrationProgress = Math.Max(0.0, 1.0 - (double)currentWindowTotal / initialLog.RequestCount);
        }

        // The flag looks at the last 14 log rows in the window, not at 14 calendar days.
        var isZeroUsage14Days = IsZeroUsageForDays(logs, 14, request.DaysBack);

        return new DeprecationUsageDto(dataPoints, totalRequests, uniqueConsumers, trend, topConsumers,
            migrationProgress, isZeroUsage14Days);
    }

    private static string CalculateTrend(List<DeprecationUsageLog> logs)
    {
        if (logs.Count < 4)
            return "stable";

        // With 5 logs halfPoint is 2, so the second half gets the extra log. For example, halves
        // of 100 and 120 give a ratio of 0.2, which is "increasing". The ratio has to move by more
        // than 10% either way to leave "stable".
        var halfPoint = logs.Count / 2;
        var firstHalfTotal = logs.Take(halfPoint).Sum(l => l.RequestCount);
        var secondHalfTotal = logs.Skip(halfPoint).Sum(l => l.RequestCount);

        if (firstHalfTotal == 0 && secondHalfTotal == 0)
            return "stable";

        // When the first half is zero and the second is not, the ratio is set to 1.0, which counts
        // as "increasing".
        var changeRatio = firstHalfTotal > 0
            ? (double)(secondHalfTotal - firstHalfTotal) / firstHalfTotal
            : secondHalfTotal > 0 ? 1.0 : 0.0;

        return changeRatio switch
        {
            > 0.1 => "increasing",
            < -0.1 => "decreasing",
            _ => "stable"
        };
    }

    private static List<TopConsumer> AggregateTopConsumers(List<DeprecationUsageLog> logs)
    {
        var allConsumers = new Dictionary<string, int>();

        foreach (var log in logs)
        {
            if (string.IsNullOrEmpty(log.TopConsumersJson))
                continue;

            try
            {
                // Each entry must be an object with a string or null "consumer" and an integer
                // "count". A malformed value throws, and the catch skips the rest of that log's
                // entries, while entries already added from it are kept.
                var consumers = JsonSerializer.Deserialize<JsonElement[]>(log.TopConsumersJson);
                if (consumers is null) continue;

                foreach (var consumer in consumers)
                {
                    // A null consumer is counted under "unknown", so several null consumers merge
                    // into one entry.
                    var id = consumer.GetProperty("consumer").GetString() ?? "unknown";
                    var count = consumer.GetProperty("count").GetInt32();
                    if (allConsumers.TryGetValue(id, out var existing))
                        allConsumers[id] = existing + count;
                    else
                        allConsumers[id] = count;
                }
            }
            catch
            {
                // Skip malformed JSON
            }
        }

        // Counts are summed across every log in the window before the five highest totals are
        // taken.
        return allConsumers
            .OrderByDescending(kv => kv.Value)
            .Take(5)
            .Select(kv => new TopConsumer(kv.Key, kv.Value))
            .ToList();
    }

    /// <summary>
    /// Returns false when the window is shorter than the required days. Otherwise it returns true
    /// when there are no logs at all, or when each of the last consecutiveDays rows has zero
    /// requests; days without a row are not checked.
    /// </summary>
    private static bool IsZeroUsageForDays(List<DeprecationUsageLog> logs, int consecutiveDays, int daysBack)
    {
        if (daysBack < consecutiveDays)
            return false;

        var recentLogs = logs.TakeLast(consecutiveDays).ToList();
        if (recentLogs.Count == 0)
            return true;

        return recentLogs.All(l => l.RequestCount == 0);
    }
}
