/*
 * Deletes security audit log entries past their retention window: each organization's own entries
 * by the retention days of its effective billing tier, and entries with no organization by the
 * days given in the command. Handle first collects the organization ids that have any log rows. It
 * then runs DeleteOlderThanAsync once per organization and once with a null id for system entries,
 * adding up the counts. Finally it reads the oldest timestamp left and returns it with the total.
 * Every cutoff uses the same captured UTC time.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.CleanupAuditLogs;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class CleanupAuditLogsCommandHandler : ICommandHandler<CleanupAuditLogsCommand, CleanupAuditLogsResult>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IBillingModule _billingModule;
    private readonly ILogger<CleanupAuditLogsCommandHandler> _logger;
    /// <summary>
    /// At 1000 per batch, 2500 matching rows are removed as 1000, 1000 and 500; the short batch
    /// ends the loop.
    /// </summary>
    private const int BatchSize = 1000; // Delete in batches to avoid long-running transactions

    public CleanupAuditLogsCommandHandler(
        IdentityDbContext dbContext,
        IBillingModule billingModule,
        ILogger<CleanupAuditLogsCommandHandler> logger)
    {
        _dbContext = dbContext;
        _billingModule = billingModule;
        _logger = logger;
    }

    public async Task<CleanupAuditLogsResult> Handle(CleanupAuditLogsCommand request, CancellationToken cancellationToken)
    {
        // A value of 0 would set the system cutoff to now and delete every system entry created
        // before this run, so anything under 1 is rejected before any row is touched.
        if (request.SystemRetentionDays < 1)
        {
            throw new ArgumentException("Retention days must be at least 1.", nameof(request.SystemRetentionDays));
        }

        // Captured once so every organization and the system pass share one reference time,
        // however long the loop runs.
        var now = DateTime.UtcNow;
        var totalDeleted = 0;

        // Organization logs: use plan-based retention
        _logger.LogInformation(
            "Starting audit log cleanup. Org logs: plan-based retention, system logs: {SystemRetentionDays} days",
            request.SystemRetentionDays);

        // Only organizations that have at least one log row are listed, so tiers are fetched just
        // for them. Rows with a null organization are left to the later system pass.
        var organizationIds = await _dbContext.SecurityAuditLogs
            .AsNoTracking()
            .Where(l => l.OrganizationId != null)
            .Select(l => l.OrganizationId!.Value)
            .Distinct()
            .ToListAsync(cancellationToken);

        foreach (var organizationId in organizationIds)
        {
            var plan = await _billingModule.GetEffectiveTierAsync(organizationId, cancellationToken);
            // With a tier retention of 90 days, the cutoff is now minus 90 days, and only entries
            // created strictly before it are deleted.
            var cutoffDate = now.AddDays(-plan.Limits.AuditLogRetentionDays);
            totalDeleted += await DeleteOlderThanAsync(organizationId, cutoffDate, cancellationToken);
        }

        // System logs (OrganizationId = null) - use request retention days
        var systemCutoffDate = now.AddDays(-request.SystemRetentionDays);
        // A null id here matches only rows whose OrganizationId is null, because EF Core applies
        // C# null semantics to the parameter comparison.
        totalDeleted += await DeleteOlderThanAsync(null, systemCutoffDate, cancellationToken);

        // Read across all rows left after both passes. It is null when the table is empty, which
        // the log line prints as "none".
        var oldestRetained = await _dbContext.SecurityAuditLogs
            .AsNoTracking()
            .OrderBy(l => l.CreatedAt)
            .Select(l => (DateTime?)l.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        _logger.LogInformation(
            "Audit log cleanup completed. Deleted {DeletedCount} entries. Oldest retained: {OldestRetained}",
            totalDeleted,
            oldestRetained?.ToString("o") ?? "none");

        return new CleanupAuditLogsResult(totalDeleted, oldestRetained);
    }

    /// <summary>
    /// Returns how many rows matching the organization and the cutoff were removed. The batched
    /// server-side path is tried first, and the load-and-remove path is used if the provider throws
    /// InvalidOperationException.
    /// </summary>
    private async Task<int> DeleteOlderThanAsync(long? organizationId, DateTime cutoff, CancellationToken cancellationToken)
    {
        var totalDeleted = 0;

        try
        {
            // Try to use ExecuteDeleteAsync for efficient batch deletion (EF Core 7+)
            // This requires the provider to support it; may throw InvalidOperationException if not supported
            int deleted;
            do
            {
                // Each call is a separate delete statement run on the server without loading
                // entities. A batch smaller than BatchSize means nothing is left to match, and
                // exactly 1000 leads to one more round that may return 0.
                deleted = await _dbContext.SecurityAuditLogs
                    .Where(l => l.OrganizationId == organizationId && l.CreatedAt < cutoff)
                    .Take(BatchSize)
                    .ExecuteDeleteAsync(cancellationToken);

                totalDeleted += deleted;

                if (deleted > 0)
                {
                    _logger.LogDebug(
                        "Deleted {Count} audit log entries for organization {OrganizationId}",
                        deleted,
                        organizationId);
                }
            }
            while (deleted == BatchSize && !cancellationToken.IsCancellationRequested);
        }
        catch (InvalidOperationException)
        {
            // Fallback for In-Memory database or other providers that don't support ExecuteDeleteAsync
            var logsToDelete = await _dbContext.SecurityAuditLogs
                .Where(l => l.OrganizationId == organizationId && l.CreatedAt < cutoff)
                .ToListAsync(cancellationToken);

            // This path loads every matching row into the change tracker and removes them all with
            // a single SaveChangesAsync, without batching.
            _dbContext.SecurityAuditLogs.RemoveRange(logsToDelete);
            await _dbContext.SaveChangesAsync(cancellationToken);

            totalDeleted = logsToDelete.Count;
        }

        return totalDeleted;
    }
}
