/*
 * Keeps test schedules stored in the testing database in step with Hangfire recurring jobs, and
 * runs a schedule's test suite when Hangfire fires. RegisterScheduleAsync loads an enabled,
 * non-deleted schedule and registers a job on the "scheduled-tests" queue that calls
 * ExecuteScheduledTestAsync with the schedule id. It then stores the job id and next run time on
 * the schedule. UnregisterScheduleAsync removes that job and clears both fields.
 * ExecuteScheduledTestAsync rechecks the schedule, looks up project and environment public ids in
 * the projects database, runs the execute-test-suite handler, and records the run and the next run
 * time.
 */
using Cronos;
using Hangfire;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.ExecuteTestSuite;
using Qualetro.Modules.Testing.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Service for managing scheduled test executions via Hangfire
/// </summary>
public class ScheduledTestService : IScheduledTestService
{
    /// <summary>
    /// The service keeps no database context of its own; each method creates a scope and resolves
    /// scoped contexts from it, so state is reloaded on every call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IRecurringJobManager _recurringJobManager;
    private readonly ILogger<ScheduledTestService> _logger;

    public ScheduledTestService(
        IServiceScopeFactory scopeFactory,
        IRecurringJobManager recurringJobManager,
        ILogger<ScheduledTestService> logger)
    {
        _scopeFactory = scopeFactory;
        _recurringJobManager = recurringJobManager;
        _logger = logger;
    }

    /// <summary>
    /// Registers a schedule with Hangfire for recurring execution
    /// </summary>
    public async Task RegisterScheduleAsync(long scheduleId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TestingDbContext>();

        var schedule = await dbContext.TestSchedules
            .FirstOrDefaultAsync(s => s.Id == scheduleId && !s.IsDeleted, ct);

        if (schedule is null)
        {
            _logger.LogWarning("Schedule {ScheduleId} not found or deleted", scheduleId);
            return;
        }

        if (!schedule.IsEnabled)
        {
            _logger.LogDebug("Schedule {ScheduleId} is disabled, skipping registration", scheduleId);
            return;
        }

        // The job id depends only on the schedule's PublicId, so registering the same schedule
        // again updates its existing Hangfire job instead of adding a second one.
        var jobId = $"scheduled-test-{schedule.PublicId}";

        try
        {
            // The same zone is passed to Hangfire and to GetNextOccurrence, so the stored
            // NextRunAt matches the times at which Hangfire fires the job.
            var timeZoneInfo = GetTimeZone(schedule.Timezone);

            // Register recurring job in Hangfire
            _recurringJobManager.AddOrUpdate<IScheduledTestService>(
                jobId,
                "scheduled-tests",  // Dedicated queue for scheduled test jobs
                service => service.ExecuteScheduledTestAsync(scheduleId),
                schedule.CronExpression,
                new RecurringJobOptions
                {
                    TimeZone = timeZoneInfo
                });

            // Update schedule with job ID and next run
            schedule.SetHangfireJobId(jobId);
            // NextRunAt becomes null if Cronos cannot parse the expression or finds no future
            // occurrence.
            schedule.SetNextRun(GetNextOccurrence(schedule.CronExpression, timeZoneInfo));

            await dbContext.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Registered schedule {ScheduleId} with job {JobId}, next run at {NextRun}",
                scheduleId, jobId, schedule.NextRunAt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to register schedule {ScheduleId}", scheduleId);
            // Rethrown so the caller sees the failure; if the error comes before SaveChangesAsync,
            // the job id and next run are not persisted.
            throw;
        }
    }

    /// <summary>
    /// Unregisters a schedule from Hangfire
    /// </summary>
    public async Task UnregisterScheduleAsync(long scheduleId, CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TestingDbContext>();

        // IgnoreQueryFilters lets a schedule hidden by a global query filter still be found, so
        // its job can be removed.
        var schedule = await dbContext.TestSchedules
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.Id == scheduleId, ct);

        if (schedule is null)
        {
            _logger.LogWarning("Schedule {ScheduleId} not found", scheduleId);
            return;
        }

        // Hangfire is called only when a job id was stored, but the job id and next run are
        // cleared and saved in either case.
        if (!string.IsNullOrEmpty(schedule.HangfireJobId))
        {
            _recurringJobManager.RemoveIfExists(schedule.HangfireJobId);
            _logger.LogInformation(
                "Unregistered schedule {ScheduleId} job {JobId}",
                scheduleId, schedule.HangfireJobId);
        }

        schedule.SetHangfireJobId(null);
        schedule.SetNextRun(null);

        await dbContext.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Executes a scheduled test. Called by Hangfire.
    /// </summary>
    public async Task ExecuteScheduledTestAsync(long scheduleId)
    {
        _logger.LogInformation("Executing scheduled test for schedule {ScheduleId}", scheduleId);

        // Hangfire invokes this with only the schedule id, so the schedule is loaded again and may
        // have been deleted or disabled since registration. The skip paths return normally, so
        // Hangfire treats those runs as succeeded and does not retry them.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TestingDbContext>();

        // TestSuite is included because the deleted check and the command both read it.
        var schedule = await dbContext.TestSchedules
            .Include(s => s.TestSuite)
            .FirstOrDefaultAsync(s => s.Id == scheduleId && !s.IsDeleted);

        if (schedule is null)
        {
            _logger.LogWarning("Schedule {ScheduleId} not found or deleted, skipping execution", scheduleId);
            return;
        }

        if (!schedule.IsEnabled)
        {
            _logger.LogDebug("Schedule {ScheduleId} is disabled, skipping execution", scheduleId);
            return;
        }

        if (schedule.TestSuite.IsDeleted)
        {
            _logger.LogWarning("Test suite for schedule {ScheduleId} is deleted, skipping execution", scheduleId);
            return;
        }

        try
        {
            // Get project public ID and organization ID for test execution
            var projectsDbContext = scope.ServiceProvider.GetRequiredService<ProjectsDbContext>();
            // Only the public id and organization id are projected, since the command needs
            // nothing else from the project.
            var project = await projectsDbContext.Projects
                .Where(p => p.Id == schedule.TestSuite.ProjectId)
                .Select(p => new { p.PublicId, p.OrganizationId })
                .FirstOrDefaultAsync();

            if (project is null)
            {
                _logger.LogError("Project not found for schedule {ScheduleId}", scheduleId);
                return;
            }

            // The environment is optional; if an id is set but no row matches, the suite runs with
            // a null environment.
            Guid? environmentPublicId = null;
            if (schedule.EnvironmentId.HasValue)
            {
                environmentPublicId = await projectsDbContext.Environments
                    .Where(e => e.Id == schedule.EnvironmentId.Value)
                    .Select(e => (Guid?)e.PublicId)
                    .FirstOrDefaultAsync();
            }

            // Execute the test suite with the schedule's settings
            var command = new ExecuteTestSuiteCommand(
                OrganizationId: project.OrganizationId,
                ProjectPublicId: project.PublicId,
                TestSuitePublicId: schedule.TestSuite.PublicId,
                EnvironmentPublicId: environmentPublicId,
                UserId: schedule.CreatedBy ?? 0,
                PersistResults: true,
                Threads: 1,
                Iterations: 1,
                OnError: Domain.Enums.OnErrorBehavior.Ignore);

            // The handler is resolved and called directly. Every scheduled run uses fixed
            // settings: one thread, one iteration, persisted results and ignored errors. It runs
            // as the schedule's creator, or as user 0 when none is recorded.
            // CancellationToken.None is passed because Hangfire supplies no token here.
            var mediator = scope.ServiceProvider.GetRequiredService<IRequestHandler<ExecuteTestSuiteCommand, Contracts.Dtos.TestSuiteExecutionResultDto>>();
            await mediator.Handle(command, CancellationToken.None);

            // Update schedule run tracking
            var timeZoneInfo = GetTimeZone(schedule.Timezone);
            // Run tracking is updated only after the handler returns without throwing; a failed
            // run leaves the last-run and next-run values unchanged.
            schedule.RecordRun(DateTime.UtcNow);
            schedule.SetNextRun(GetNextOccurrence(schedule.CronExpression, timeZoneInfo));
            await dbContext.SaveChangesAsync();

            _logger.LogInformation(
                "Successfully executed scheduled test for schedule {ScheduleId}, next run at {NextRun}",
                scheduleId, schedule.NextRunAt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing scheduled test for schedule {ScheduleId}", scheduleId);
            throw; // Let Hangfire retry
        }
    }

    /// <summary>
    /// Gets the TimeZoneInfo from an IANA timezone string
    /// </summary>
    private static TimeZoneInfo GetTimeZone(string timezone)
    {
        // A blank zone means cron times are read as UTC.
        if (string.IsNullOrWhiteSpace(timezone))
            return TimeZoneInfo.Utc;

        try
        {
            // On some platforms an IANA id such as "Europe/Berlin" is not found directly, so the
            // catch converts it to a Windows id and looks it up again.
            return TimeZoneInfo.FindSystemTimeZoneById(timezone);
        }
        catch (TimeZoneNotFoundException)
        {
            // Try converting IANA to Windows timezone
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(timezone, out var windowsId))
            {
                return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
            }
            // An unrecognised id falls back to UTC without an error, so the schedule fires on UTC
            // times.
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Gets the next occurrence of a cron expression
    /// </summary>
    private static DateTime? GetNextOccurrence(string cronExpression, TimeZoneInfo timezone)
    {
        try
        {
            // Cronos's default format expects five fields with no seconds, so a six-field
            // expression throws here and the method returns null. For example, "0 2 * * *" yields
            // the next 02:00 in the given zone, returned as a UTC DateTime.
            var expression = CronExpression.Parse(cronExpression);
            return expression.GetNextOccurrence(DateTime.UtcNow, timezone);
        }
        catch
        {
            // Any failure, including a null expression, becomes null rather than stopping
            // registration or run tracking.
            return null;
        }
    }

    /// <summary>
    /// Validates a cron expression
    /// </summary>
    public static bool IsValidCronExpression(string cronExpression)
    {
        try
        {
            // This uses the same Cronos parsing as GetNextOccurrence, so an expression accepted
            // here will not make next-run calculation fail on parsing.
            _ = CronExpression.Parse(cronExpression);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
