using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Monitoring.Application.Commands.CreateMonitor;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Creates a monitor with two default alerts, then schedules it only when enabled; returns the DTO
/// with the resolved environment public id.
/// </summary>
public class CreateMonitorCommandHandler(
    MonitoringDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IMonitorScheduleService scheduleService,
    IBillingModule billing) : ICommandHandler<CreateMonitorCommand, MonitorDto>
{
    public async Task<MonitorDto> Handle(CreateMonitorCommand request, CancellationToken cancellationToken)
    {
        // Resolve the monitor's project from the (org, project) pair before any project linkage is set.
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Cap check before persisting — counts non-deleted monitors for the org across all projects.
        var current = await dbContext.Monitors.CountAsync(
            m => m.OrganizationId == request.OrganizationId && !m.IsDeleted, cancellationToken);
        // The count is taken before insert, so the check sees the total excluding this new
        // monitor; concurrent creates can both read the same count.
        await billing.CheckLimitAsync(request.OrganizationId, "monitors", current, cancellationToken);

        // Duplicate name is rejected within the project.
        var duplicate = await dbContext.Monitors.AnyAsync(
            m => m.ProjectId == projectId && m.Name == request.Name.Trim() && !m.IsDeleted, cancellationToken);
        // The name is trimmed for comparison here, while Monitor.Create receives the untrimmed
        // request.Name.
        if (duplicate)
            throw new ConflictException("A monitor with this name already exists in the project.", "MONITOR_NAME_DUPLICATE");

        // Both stay null when no environment is requested, and the DTO then carries no
        // environment.
        long? environmentId = null;
        Guid? environmentPublicId = null;
        if (request.EnvironmentPublicId is { } envPublicId)
        {
            // Environment resolution stays scoped to project + env publicId, so the env must belong to the project.
            var environment = await projectsDbContext.Environments.AsNoTracking()
                .Where(e => e.PublicId == envPublicId && e.ProjectId == projectId)
                .Select(e => new { e.Id, e.PublicId, e.Name, e.IsReadOnly })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

            // HTTP method gate: mutations are blocked when the resolved env is read-only.
            if (environment.IsReadOnly && !SafeHttpMethods.IsSafe(request.HttpMethod))
                throw new ValidationException(
                    SafeHttpMethods.BlockedMessage(request.HttpMethod, environment.Name),
                    "ENVIRONMENT_READ_ONLY");

            environmentId = environment.Id;
            environmentPublicId = environment.PublicId;
        }

        // An unparseable or unknown SchemaValidationMode string falls back to Warn instead
        // of failing; parsing ignores case.
        var monitor = Domain.Entities.Monitor.Create(
            projectId,
            request.OrganizationId,
            request.Name,
            request.TargetUrl,
            request.HttpMethod,
            request.Headers,
            request.RequestBody,
            request.IntervalSeconds,
            request.TimeoutSeconds,
            request.IsEnabled,
            environmentId: environmentId,
            expectedStatusCode: request.ExpectedStatusCode,
            region: request.Region,
            schemaValidationMode: Enum.TryParse<SchemaValidationMode>(request.SchemaValidationMode, true, out var mode)
                ? mode
                : SchemaValidationMode.Warn);
        monitor.SetCreated(request.CreatorUserId);

        // Monitor row + default alert rows (consecutive-failures + new_finding) commit as one unit.
        var strategy = dbContext.Database.CreateExecutionStrategy();
        // The transaction runs inside the execution strategy so a retry replays the whole unit; a
        // transaction opened outside it would not be retried as one piece.
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await dbContext.Database.BeginTransactionAsync(cancellationToken);

            dbContext.Monitors.Add(monitor);
            // Saved first so monitor.Id is populated; both alert rows need it as their foreign
            // key.
            await dbContext.SaveChangesAsync(cancellationToken);

            // Always-on safety net: alert after 3 consecutive failures with a 30-minute cooldown.
            var defaultFailureAlert = Domain.Entities.MonitorAlert.Create(
                request.OrganizationId,
                monitor.Id,
                alertType: MonitorAlertType.Downtime,
                conditionJson: "{\"consecutiveFailures\":3}",
                cooldownMinutes: 30);
            defaultFailureAlert.SetCreated(request.CreatorUserId);
            dbContext.MonitorAlerts.Add(defaultFailureAlert);

            // Drift alert: fires on new findings of error severity.
            var defaultDriftAlert = Domain.Entities.MonitorAlert.Create(
                request.OrganizationId,
                monitor.Id,
                alertType: MonitorAlertType.SchemaDrift,
                conditionJson: "{\"minSeverity\":\"error\"}",
                cooldownMinutes: 30);
            defaultDriftAlert.SetCreated(request.CreatorUserId);
            dbContext.MonitorAlerts.Add(defaultDriftAlert);

            // If this second save fails, disposing the uncommitted transaction rolls back the
            // monitor row too, so no monitor exists without its alerts.
            await dbContext.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
        });

        // Scheduling runs after commit, so a scheduled id always refers to a stored monitor; a
        // failure here leaves the monitor saved but unscheduled.
        if (monitor.IsEnabled)
        {
            await scheduleService.RegisterMonitorAsync(monitor.Id, cancellationToken);
        }

        return monitor.ToDto(environmentPublicId);
    }
}
