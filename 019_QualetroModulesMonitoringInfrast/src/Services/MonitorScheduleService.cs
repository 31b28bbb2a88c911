/*
 * Keeps one Hangfire recurring job per monitor. The job id is built from the monitor's PublicId
 * and the cron expression from its interval in seconds; the job is added or updated on the
 * "monitoring-checks" queue in UTC, and the job id is stored on the monitor. The id-based methods
 * open their own DI scope and DbContext and save there. The entity overload only changes the
 * monitor it is given and leaves saving to the caller. Each job run calls
 * ExecuteScheduledCheckAsync, which runs the check in a fresh scope.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Infrastructure.Data;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public class MonitorScheduleService : IMonitorScheduleService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<MonitorScheduleService> _logger;

    public MonitorScheduleService(
        IServiceScopeFactory scopeFactory,
        IRecurringJobManager recurringJobManager,
        ILogger<MonitorScheduleService> logger)
    {
        _scopeFactory = scopeFactory;
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    /// <summary>
    /// A missing, deleted or disabled monitor returns without error; failures while scheduling or
    /// saving are logged and rethrown.
    /// </summary>
    public async Task RegisterMonitorAsync(long monitorId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        
        var monitor = await dbContext.Monitors
            .FirstOrDefaultAsync(m => m.Id == monitorId && !m.IsDeleted, ct);
        
        if (monitor is null)
        {
            _logger.LogWarning("Monitor {MonitorId} not found or deleted", monitorId);
            return;
        }

        if (!monitor.IsEnabled)
        {
            _logger.LogDebug("Monitor {MonitorId} is disabled, skipping registration", monitorId);
            return;
        }

        try
        {
            ApplySchedule(monitor);
            await dbContext.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register monitor {MonitorId}", monitorId);
            throw;
        }
    }

    /// <summary>
    /// Does not save, so the caller must call SaveChangesAsync on the context tracking this monitor
    /// for the job id to persist.
    /// </summary>
    public Task RegisterMonitorAsync(Monitor monitor, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(monitor);

        if (!monitor.IsEnabled)
        {
            _logger.LogDebug("Monitor {MonitorId} is disabled, skipping registration", monitor.Id);
            return Task.CompletedTask;
        }

        try
        {
            ApplySchedule(monitor);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register monitor {MonitorId}", monitor.Id);
            throw;
        }

        return Task.CompletedTask;
    }

    private void ApplySchedule(Monitor monitor)
    {
        var jobId = $"monitor-{monitor.PublicId}";
        var cron = ConvertIntervalToCron(monitor.IntervalSeconds);

        // Reusing the same job id replaces the existing job, so calling this again after an
        // interval change reschedules the monitor. monitor.Id is read and stored with the job when
        // it is added, so the monitor must already have its database id.
        _recurringJobManager.AddOrUpdate<IMonitorScheduleService>(
            jobId,
            "monitoring-checks",
            service => service.ExecuteScheduledCheckAsync(monitor.Id),
            cron,
            new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Utc
            });

        monitor.SetHangfireJobId(jobId);
        _logger.LogInformation(
            "Registered monitor {MonitorId} with job {JobId}, cron: {Cron}",
            monitor.Id, jobId, cron);
    }

    /// <summary>
    /// IgnoreQueryFilters lets filtered-out monitors still have their jobs removed. The stored job
    /// id is cleared and saved even when none was set.
    /// </summary>
    public async Task UnregisterMonitorAsync(long monitorId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MonitoringDbContext>();
        
        var monitor = await dbContext.Monitors
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(m => m.Id == monitorId, ct);
        
        if (monitor is null)
        {
            _logger.LogWarning("Monitor {MonitorId} not found", monitorId);
            return;
        }

        if (!string.IsNullOrEmpty(monitor.HangfireJobId))
        {
            _recurringJobManager.RemoveIfExists(monitor.HangfireJobId);
            _logger.LogInformation("Unregistered monitor {MonitorId} job {JobId}", 
                monitorId, monitor.HangfireJobId);
        }

        monitor.SetHangfireJobId(null);
        await dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Exceptions are logged and not rethrown, so Hangfire records the run as succeeded and does
    /// not retry it.
    /// </summary>
    public async Task ExecuteScheduledCheckAsync(long monitorId)
    {
        _logger.LogInformation("Executing scheduled check for monitor {MonitorId}", monitorId);
        
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var checkService = scope.ServiceProvider.GetRequiredService<ICheckExecutionService>();
            await checkService.ExecuteCheckAsync(monitorId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing scheduled check for monitor {MonitorId}", monitorId);
        }
    }

    internal static string ConvertIntervalToCron(int intervalSeconds)
    {
        if (intervalSeconds < 60)
            return "* * * * *";
        
        var intervalMinutes = intervalSeconds / 60;
        
        if (intervalMinutes < 60)
            return $"*/{intervalMinutes} * * * *";
        
        var intervalHours = intervalMinutes / 60;
        
        if (intervalHours < 24)
            return $"0 */{intervalHours} * * *";
        
        return "0 0 * * *";
    }
}
