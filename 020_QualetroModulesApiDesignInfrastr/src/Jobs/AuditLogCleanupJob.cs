using System;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CleanupApiDesignAuditEntries;
using Qualetro.Modules.Identity.Application.Commands.CleanupAuditLogs;
using Qualetro.Modules.Projects.Application.Commands.CleanupSecretAuditLogs;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Jobs;

/// <summary>
/// Background job that purges the audit logs past their retention via MediatR: Identity's security
/// audit logs, ApiDesign's audit entries and Projects' secret audit logs, each command with the
/// retention it defaults to.
/// </summary>
[AutomaticRetry(Attempts = 1)]
public sealed class AuditLogCleanupJob
{
    private readonly IMediator _mediator;
    private readonly ILogger<AuditLogCleanupJob> _logger;

    public AuditLogCleanupJob(IMediator mediator, ILogger<AuditLogCleanupJob> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var security = await _mediator.Send(new CleanupAuditLogsCommand(), cancellationToken);
        var apiDesign = await _mediator.Send(new CleanupApiDesignAuditEntriesCommand(), cancellationToken);
        var secrets = await _mediator.Send(new CleanupSecretAuditLogsCommand(), cancellationToken);
        _logger.LogInformation(
            "Audit log cleanup job completed. Deleted {Security} security, {ApiDesign} API design and {Secrets} secret audit entries",
            security.DeletedCount, apiDesign.DeletedCount, secrets.DeletedCount);
    }
}
