/*
 * Updates an existing monitor. It loads the undeleted monitor by public id, checks that its
 * project belongs to the caller's organization, rejects a name already used in that project, and
 * resolves an optional environment, refusing HTTP methods that are not safe against a read-only
 * environment. It then applies the changes and saves. The monitor is loaded with tracking, so
 * SaveChangesAsync persists the Update call, while the projects context is only read. The schedule
 * is registered again only when the monitor is enabled and its interval changed.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Monitoring.Application.Commands.UpdateMonitor;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

public class UpdateMonitorCommandHandler : ICommandHandler<UpdateMonitorCommand, MonitorDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IMonitorScheduleService _scheduleService;

    public UpdateMonitorCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IMonitorScheduleService scheduleService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _scheduleService = scheduleService;
    }

    public async Task<MonitorDto> Handle(UpdateMonitorCommand request, CancellationToken cancellationToken)
    {
        var monitor = await _dbContext.Monitors
            .FirstOrDefaultAsync(m => m.PublicId == request.MonitorPublicId && !m.IsDeleted, cancellationToken);

        if (monitor == null)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        var projectExists = await _projectsDbContext.Projects
            .AsNoTracking()
            .AnyAsync(
                p => p.Id == monitor.ProjectId && p.OrganizationId == request.OrganizationId,
                cancellationToken);

        // A project in another organization gives the same error and code as a missing monitor, so
        // both cases look alike to the caller.
        if (!projectExists)
            throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");

        // The check compares against the trimmed request name, ignores soft-deleted monitors, and
        // excludes this monitor, so keeping its current name is not a conflict; request.Name is
        // assumed non-null here.
        var duplicate = await _dbContext.Monitors
            .AnyAsync(
                m => m.ProjectId == monitor.ProjectId &&
                     m.Name == request.Name!.Trim() &&
                     m.Id != monitor.Id &&
                     !m.IsDeleted,
                cancellationToken);

        if (duplicate)
            throw new ConflictException(
                "A monitor with this name already exists in the project.",
                "MONITOR_NAME_DUPLICATE");

        // Both stay null when the request names no environment, and that null goes to Update and
        // to the returned DTO.
        long? environmentId = null;
        Guid? environmentPublicId = null;
        if (request.EnvironmentPublicId.HasValue)
        {
            // The lookup is limited to the monitor's own project, so an environment from another
            // project ends in ENVIRONMENT_NOT_FOUND.
            var environment = await _projectsDbContext.Environments
                .AsNoTracking()
                .Where(e => e.PublicId == request.EnvironmentPublicId.Value
                    && e.ProjectId == monitor.ProjectId)
                .Select(e => new { e.Id, e.PublicId, e.Name, e.IsReadOnly })
                .FirstOrDefaultAsync(cancellationToken);

            if (environment == null)
                throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

            environmentId = environment.Id;
            environmentPublicId = environment.PublicId;

            if (environment.IsReadOnly && !SafeHttpMethods.IsSafe(request.HttpMethod))
                throw new ValidationException(
                    SafeHttpMethods.BlockedMessage(request.HttpMethod, environment.Name),
                    "ENVIRONMENT_READ_ONLY");
        }

        // Captured before Update so the check after saving can see an interval change: 60 to 300
        // re-registers the monitor, while 60 to 60 does not.
        var priorInterval = monitor.IntervalSeconds;
        // The parse ignores case, and an unrecognized or missing mode falls back to Off instead
        // of failing.
        var schemaMode = Enum.TryParse<SchemaValidationMode>(request.SchemaValidationMode, true, out var parsed)
            ? parsed
            : SchemaValidationMode.Off;

        // Endpoint, spec version and incident threshold are passed back from the entity itself, so
        // this command never changes them.
        monitor.Update(
            name: request.Name!,
            targetUrl: request.TargetUrl!,
            httpMethod: request.HttpMethod!,
            headers: request.Headers,
            requestBody: request.RequestBody,
            intervalSeconds: request.IntervalSeconds,
            timeoutSeconds: request.TimeoutSeconds,
            environmentId: environmentId,
            endpointId: monitor.EndpointId,
            specVersionId: monitor.SpecVersionId,
            expectedStatusCode: request.ExpectedStatusCode,
            region: request.Region,
            schemaValidationMode: schemaMode,
            incidentThreshold: monitor.IncidentThreshold);
        monitor.SetModified(request.ModifierUserId);

        // A failed save throws before any schedule registration, so the schedule is only touched
        // after the changes are stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (monitor.IsEnabled && priorInterval != monitor.IntervalSeconds)
            await _scheduleService.RegisterMonitorAsync(monitor.Id, cancellationToken);

        return monitor.ToDto(environmentPublicId);
    }
}
