using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Application.Commands.CreateGroupMaintenanceWindow;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

/// <summary>
/// Creates a maintenance window over one scope of a project (a monitor, an environment or an API
/// spec), one-time or recurring on a cron schedule. The target must belong to the project.
/// </summary>
public class CreateGroupMaintenanceWindowCommandHandler
    : ICommandHandler<CreateGroupMaintenanceWindowCommand, MaintenanceWindowDto>
{
    private readonly MonitoringDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IApiDesignModule _apiDesignModule;

    public CreateGroupMaintenanceWindowCommandHandler(
        MonitoringDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IApiDesignModule apiDesignModule)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _apiDesignModule = apiDesignModule;
    }

    /// <summary>
    /// Order of checks: the project, then the scope, then its target. Cron and duration are
    /// validated only after those lookups.
    /// </summary>
    public async Task<MaintenanceWindowDto> Handle(CreateGroupMaintenanceWindowCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Scope is matched case-insensitively: "apiSpec", "ApiSpec" and "apispec" are the same.
        var scope = (request.Scope ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "monitor" => MaintenanceWindowScope.Monitor,
            "environment" => MaintenanceWindowScope.Environment,
            "apispec" => MaintenanceWindowScope.ApiSpec,
            _ => throw new ValidationException(
                $"Invalid scope '{request.Scope}'. Use 'environment', 'apiSpec', or 'monitor'.", "INVALID_SCOPE")
        };

        // Only the id of the chosen scope is resolved and stored; the other two are ignored.
        long? monitorId = null;
        long? environmentId = null;
        long? apiSpecId = null;
        switch (scope)
        {
            case MaintenanceWindowScope.Monitor:
                // Each scope requires its own id in the request.
                if (request.MonitorId == null)
                    throw new ValidationException("MonitorId is required for monitor scope.", "MONITOR_ID_REQUIRED");
                // The monitor must be in this project and organization and must not be deleted.
                monitorId = await _dbContext.Monitors.AsNoTracking()
                    .Where(m => m.PublicId == request.MonitorId.Value
                        && m.ProjectId == projectId
                        && m.OrganizationId == request.OrganizationId
                        && !m.IsDeleted)
                    .Select(m => (long?)m.Id)
                    .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new NotFoundException("Monitor not found.", "MONITOR_NOT_FOUND");
                break;

            case MaintenanceWindowScope.Environment:
                if (request.EnvironmentId == null)
                    throw new ValidationException("EnvironmentId is required for environment scope.", "ENVIRONMENT_ID_REQUIRED");
                // Environments are matched by project only; the project was already resolved
                // within the organization.
                environmentId = await _projectsDbContext.Environments.AsNoTracking()
                    .Where(e => e.PublicId == request.EnvironmentId.Value && e.ProjectId == projectId)
                    .Select(e => (long?)e.Id)
                    .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
                break;

            case MaintenanceWindowScope.ApiSpec:
                if (request.ApiSpecId == null)
                    throw new ValidationException("ApiSpecId is required for apiSpec scope.", "API_SPEC_ID_REQUIRED");
                // A null from the API design module means the spec is missing or belongs to
                // another project.
                apiSpecId = await _apiDesignModule.GetSpecIdInProjectAsync(request.ApiSpecId.Value, projectId, cancellationToken)
                    ?? throw new NotFoundException("API specification not found.", "API_SPEC_NOT_FOUND");
                break;
        }

        MaintenanceWindow window;
        // Recurring windows ignore StartsAt and EndsAt. One-time windows ignore the cron
        // expression and duration.
        if (request.IsRecurring)
        {
            // The cron expression is checked here because an unparsable one would only fail later,
            // each time the window's activity is evaluated.
            if (string.IsNullOrWhiteSpace(request.CronExpression) || !CronHelper.IsValid(request.CronExpression.Trim()))
                throw new ValidationException("A recurring window needs a valid cron expression.", "INVALID_CRON_EXPRESSION");
            // The pattern rejects null, zero and negative durations.
            if (request.DurationMinutes is not > 0)
                throw new ValidationException("A recurring window needs a positive DurationMinutes.", "DURATION_REQUIRED");

            // The trimmed expression is the one that was validated, and it is the one stored.
            window = MaintenanceWindow.CreateRecurring(
                request.OrganizationId, scope, request.Title, request.CronExpression.Trim(), request.DurationMinutes.Value,
                monitorId, environmentId, apiSpecId);
        }
        else
        {
            // Each id used here was set by the matching scope case above, since that case either
            // assigned it or threw. The default arm is the Monitor scope.
            window = scope switch
            {
                MaintenanceWindowScope.Environment => MaintenanceWindow.CreateForEnvironment(
                    request.OrganizationId, environmentId!.Value, request.Title, request.StartsAt, request.EndsAt),
                MaintenanceWindowScope.ApiSpec => MaintenanceWindow.CreateForApiSpec(
                    request.OrganizationId, apiSpecId!.Value, request.Title, request.StartsAt, request.EndsAt),
                _ => MaintenanceWindow.Create(
                    request.OrganizationId, monitorId!.Value, request.Title, request.StartsAt, request.EndsAt)
            };
        }

        window.SetCreated(request.UserId);
        _dbContext.MaintenanceWindows.Add(window);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The shared enrichment fills the public ids and names of the target and judges IsActive.
        var dtos = await new List<MaintenanceWindow> { window }.EnrichWindowDtosAsync(
            DateTime.UtcNow, _dbContext, _projectsDbContext, _apiDesignModule, cancellationToken);
        // The list holds one window, so exactly one dto comes back. IsActive is judged at the
        // current UTC time.
        return dtos[0];
    }
}
