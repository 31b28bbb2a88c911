using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Persists deprecation usage entries in the ApiDesign module's <see cref="ApiDesignDbContext"/>.
/// Scoped to the module DbContext so the deprecation usage log lives alongside other spec entities.
/// </summary>
public class DeprecationUsageTracker : IDeprecationUsageTracker
{
    private readonly ApiDesignDbContext _dbContext;

    public DeprecationUsageTracker(ApiDesignDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <inheritdoc />
    public async Task TrackUsageAsync(
        long deprecationPlanId,
        string? consumerIdentifier,
        long organizationId,
        CancellationToken ct = default)
    {
        // A null consumer is recorded under "anonymous", so unidentified callers are grouped
        // together rather than dropped.
        var entry = DeprecationUsageEntry.Create(
            deprecationPlanId,
            consumerIdentifier ?? "anonymous",
            organizationId);

        _dbContext.DeprecationUsageEntries.Add(entry);
        // Every call saves immediately, one entry per usage, with no deduplication of repeated
        // calls from the same consumer.
        await _dbContext.SaveChangesAsync(ct);
    }
}
