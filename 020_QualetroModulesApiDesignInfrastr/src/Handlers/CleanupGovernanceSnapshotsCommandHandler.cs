/*
 * Removes governance snapshots per organization, with each organization's retention window taken
 * from its effective billing plan. It gathers the distinct organization ids that have snapshots
 * and asks the billing module for each one's effective tier. It then turns that tier's retention
 * days into a cutoff measured from a single start time, and deletes older snapshots through a
 * batched helper. Like the audit cleanup, the helper falls back to tracked removal when set-based
 * deletes throw InvalidOperationException. Finally it reports the combined total and the oldest
 * CalculatedAt still stored across all organizations.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CleanupGovernanceSnapshots;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CleanupGovernanceSnapshotsCommandHandler(
    ApiDesignDbContext dbContext,
    IBillingModule billingModule,
    ILogger<CleanupGovernanceSnapshotsCommandHandler> logger)
    : ICommandHandler<CleanupGovernanceSnapshotsCommand, CleanupGovernanceSnapshotsResult>
{
    private const int BatchSize = 1000;

    public async Task<CleanupGovernanceSnapshotsResult> Handle(
        CleanupGovernanceSnapshotsCommand request,
        CancellationToken cancellationToken)
    {
        // Taken once so every organization's cutoff is measured from the same moment, however long
        // the loop runs.
        var now = DateTime.UtcNow;
        var totalDeleted = 0;

        logger.LogInformation("Starting governance snapshot cleanup (plan-based retention)");

        // Plan-aware retention: each organization has its own retention window from its
        // effective plan's Limits.GovernanceSnapshotRetentionDays. We delete
        // per-org snapshots older than that org's cutoff.
        var orgIds = await dbContext.GovernanceSnapshots
            .AsNoTracking()
            .Select(s => s.OrganizationId)
            .Distinct()
            .ToListAsync(cancellationToken);

        foreach (var organizationId in orgIds)
        {
            var plan = await billingModule.GetEffectiveTierAsync(organizationId, cancellationToken);
            // With a plan retention of 90 days, the cutoff is 90 days before the start time. A
            // retention of 0 would make the cutoff equal to that start time, so every older
            // snapshot of that organization would go.
            var cutoff = now.AddDays(-plan.Limits.GovernanceSnapshotRetentionDays);

            totalDeleted += await DeleteOlderThanAsync(organizationId, cutoff, cancellationToken);
        }

        // Get oldest retained snapshot for logging
        var oldestRetained = await dbContext.GovernanceSnapshots
            .AsNoTracking()
            .OrderBy(s => s.CalculatedAt)
            .Select(s => (DateTime?)s.CalculatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        logger.LogInformation(
            "Governance snapshot cleanup completed. Deleted {DeletedCount} snapshots. Oldest retained: {OldestRetained}",
            totalDeleted,
            oldestRetained?.ToString("o") ?? "none");

        return new CleanupGovernanceSnapshotsResult(totalDeleted, oldestRetained);
    }

    /// <summary>
    /// Deletes one organization's snapshots calculated before the cutoff and returns the count. It
    /// repeats deletes of up to 1000 rows until a batch comes back short or cancellation is
    /// requested.
    /// </summary>
    private async Task<int> DeleteOlderThanAsync(long organizationId, DateTime cutoff, CancellationToken cancellationToken)
    {
        var totalDeleted = 0;

        try
        {
            int deleted;
            do
            {
                deleted = await dbContext.GovernanceSnapshots
                    .Where(s => s.OrganizationId == organizationId && s.CalculatedAt < cutoff)
                    .Take(BatchSize)
                    .ExecuteDeleteAsync(cancellationToken);

                totalDeleted += deleted;

                if (deleted > 0)
                {
                    logger.LogDebug("Deleted {Count} governance snapshots for organization {OrganizationId}", deleted, organizationId);
                }
            }
            while (deleted == BatchSize && !cancellationToken.IsCancellationRequested);
        }
        catch (InvalidOperationException)
        {
            // Fallback for testing environments that don't support ExecuteDeleteAsync
            var snapshotsToDelete = await dbContext.GovernanceSnapshots
                .Where(s => s.OrganizationId == organizationId && s.CalculatedAt < cutoff)
                .ToListAsync(cancellationToken);

            dbContext.GovernanceSnapshots.RemoveRange(snapshotsToDelete);
            await dbContext.SaveChangesAsync(cancellationToken);
            // This replaces only this organization's batched count; totals already added for
            // earlier organizations in Handle are unaffected.
            totalDeleted = snapshotsToDelete.Count;
        }

        return totalDeleted;
    }
}
