using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CleanupGovernanceSnapshots;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Background job that triggers governance snapshot cleanup via MediatR.
/// </summary>
/// <remarks>
/// This job dispatches the CleanupGovernanceSnapshotsCommand which applies
/// the retention policy to all organizations.
/// </remarks>
[AutomaticRetry(Attempts = 1)]
public sealed class GovernanceSnapshotCleanupJob
{
    private readonly IMediator _mediator;
    private readonly ILogger<GovernanceSnapshotCleanupJob> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GovernanceSnapshotCleanupJob"/> class.
    /// </summary>
    public GovernanceSnapshotCleanupJob(IMediator mediator, ILogger<GovernanceSnapshotCleanupJob> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    /// <summary>
    /// Executes the governance snapshot cleanup job.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The catch only logs and rethrows, so Hangfire still marks the run failed and applies its
        // single automatic retry.
        try
        {
            var result = await _mediator.Send(new CleanupGovernanceSnapshotsCommand(), cancellationToken);
            // OldestRetainedDate may be null, which is logged as "none"; otherwise it uses the
            // round-trip "o" format.
            _logger.LogInformation("Governance snapshot cleanup job completed. Deleted {DeletedCount} snapshots. Oldest retained: {OldestRetained}",
                result.DeletedCount, result.OldestRetainedDate?.ToString("o") ?? "none");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Governance snapshot cleanup job failed");
            throw;
        }
    }
}
