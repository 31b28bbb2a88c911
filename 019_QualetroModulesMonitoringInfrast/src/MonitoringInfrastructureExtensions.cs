using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Monitoring.Contracts;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Qualetro.Modules.Monitoring.Infrastructure.Jobs;
using Qualetro.Modules.Monitoring.Infrastructure.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Data;

namespace Qualetro.Modules.Monitoring.Infrastructure;

/// <summary>
/// Registers the monitoring module's persistence, the services its handlers and jobs inject, and
/// its scheduler. MediatR handlers are registered by the host's assembly scan.
/// </summary>
public static class MonitoringInfrastructureExtensions
{
    /// <summary>Assembly containing this module's MediatR handlers.</summary>
    public static Assembly HandlersAssembly => typeof(MonitoringInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Needs from the host: ProjectsDbContext (projects infrastructure),
    /// IApiDesignModule, IProjectsModule, ITestingModule, IHttpProxyService and
    /// IVariableSubstitutionService (testing infrastructure), IBillingModule, IDistributedCache,
    /// ICacheHitRateTracker, Hangfire (IRecurringJobManager, IBackgroundJobClient) and MediatR.
    /// </summary>
    public static IServiceCollection AddMonitoringInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<MonitoringDbContext>(connectionString!, MonitoringDbContext.SchemaName);

        // Cross-module facade and the sub-resource resolver the authorization pipeline uses.
        services.AddScoped<IMonitoringModule, MonitoringModule>();
        services.AddScoped<ISubResourceProjectResolver, MonitoringSubResourceProjectResolver>();

        // Monitors: provisioning, scheduling and check execution.
        services.AddScoped<IGenerateMonitorDefaultsService, GenerateMonitorDefaultsService>();
        services.AddScoped<IMonitorProvisioningService, MonitorProvisioningService>();
        services.AddScoped<IMonitorScheduleService, MonitorScheduleService>();
        services.AddScoped<ICheckExecutionService, CheckExecutionService>();
        services.AddScoped<ISchemaValidationService, SchemaValidationService>();
        services.AddScoped<IMonitorCheckRetentionService, MonitorCheckRetentionService>();
        services.AddScoped<IUptimeCalculationService, UptimeCalculationService>();
        services.AddScoped<IMonitorP95Provider, MonitorP95Provider>();

        // Incidents, alerts, alert policies and maintenance windows.
        services.AddScoped<IIncidentDetectionService, IncidentDetectionService>();
        services.AddScoped<IAlertEvaluationService, AlertEvaluationService>();
        services.AddScoped<IMonitorAlertContextResolver, MonitorAlertContextResolver>();
        services.AddScoped<IAlertPolicyResolutionService, AlertPolicyResolutionService>();
        services.AddScoped<IAlertPolicySeederService, AlertPolicySeederService>();
        services.AddScoped<IMaintenanceWindowService, MaintenanceWindowService>();

        // Background work: the spec-published sync job (queued by SpecPublishedMonitorSyncHandler)
        // and the daily check-retention schedule.
        services.AddScoped<SpecPublishedMonitorSyncJob>();
        services.AddHostedService<MonitorCheckRetentionScheduler>();

        return services;
    }
}
