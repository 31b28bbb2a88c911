/*
 * Stores a cron-based recurring run of a test suite, with an optional timezone and environment, an
 * enabled flag, last and next run timestamps and the linked Hangfire job id. Create and Update
 * require a non-blank name and cron expression and trim every text field; the cron text itself is
 * not parsed. The run timestamps and job id change only through their own setters, and neither
 * Update nor Enable/Disable touches them.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

public class TestSchedule : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long TestSuiteId { get; private set; }

    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string CronExpression { get; private set; } = null!;
    public string? Timezone { get; private set; }

    public long? EnvironmentId { get; private set; }

    public bool IsEnabled { get; private set; }

    public DateTime? LastRunAt { get; private set; }
    public DateTime? NextRunAt { get; private set; }

    /// <summary>
    /// Hangfire recurring job ID for managing the schedule
    /// </summary>
    public string? HangfireJobId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    // Navigation properties
    public TestSuite TestSuite { get; private set; } = null!;

    private TestSchedule() { } // EF Core constructor

    public static TestSchedule Create(
        long testSuiteId,
        string name,
        string cronExpression,
        string? description = null,
        string? timezone = null,
        long? environmentId = null,
        bool isEnabled = true)
    {
        // The check runs before trimming, so whitespace-only input fails here rather than being
        // stored as an empty string.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Schedule name is required.", nameof(name));

        if (string.IsNullOrWhiteSpace(cronExpression))
            throw new ArgumentException("Cron expression is required.", nameof(cronExpression));

        return new TestSchedule
        {
            TestSuiteId = testSuiteId,
            Name = name.Trim(),
            Description = description?.Trim(),
            CronExpression = cronExpression.Trim(),
            Timezone = timezone?.Trim(),
            EnvironmentId = environmentId,
            IsEnabled = isEnabled
        };
    }

    /// <summary>
    /// IsEnabled, the run timestamps and HangfireJobId keep their values, so a changed cron
    /// expression is not reflected in NextRunAt until SetNextRun is called.
    /// </summary>
    public void Update(
        string name,
        string cronExpression,
        string? description,
        string? timezone,
        long? environmentId)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Schedule name is required.", nameof(name));

        if (string.IsNullOrWhiteSpace(cronExpression))
            throw new ArgumentException("Cron expression is required.", nameof(cronExpression));

        Name = name.Trim();
        CronExpression = cronExpression.Trim();
        Description = description?.Trim();
        Timezone = timezone?.Trim();
        EnvironmentId = environmentId;
    }

    public void Enable()
    {
        IsEnabled = true;
    }

    public void Disable()
    {
        IsEnabled = false;
    }

    /// <summary>
    /// Only LastRunAt moves; NextRunAt must be set separately through SetNextRun.
    /// </summary>
    public void RecordRun(DateTime runTime)
    {
        LastRunAt = runTime;
    }

    /// <summary>
    /// Null is accepted and clears the next run time.
    /// </summary>
    public void SetNextRun(DateTime? nextRunAt)
    {
        NextRunAt = nextRunAt;
    }

    /// <summary>
    /// The id is stored as given, without trimming or a blank check.
    /// </summary>
    public void SetHangfireJobId(string jobId)
    {
        HangfireJobId = jobId;
    }

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
