/*
 * Describes a maintenance period for a monitor, an environment or an API spec. A window is either
 * one-off, with fixed StartsAt and EndsAt times, or recurring, with a cron expression and a
 * duration in minutes. The three one-off factories share ValidateTimeRange, and CreateRecurring
 * uses ValidateRecurring. The two IsActive overloads differ for recurring windows: the
 * one-argument form always reports them as inactive, while the other passes them to a
 * caller-supplied checker. Delete is a soft delete that only sets flags.
 */
using Qualetro.Shared.Abstractions;
using Qualetro.Modules.Monitoring.Domain.Enums;

namespace Qualetro.Modules.Monitoring.Domain.Entities;

public class MaintenanceWindow : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    /// <summary>
    /// Shows which of MonitorId, EnvironmentId or ApiSpecId identifies the target.
    /// </summary>
    public MaintenanceWindowScope Scope { get; private set; }
    public long? MonitorId { get; private set; }
    public long? EnvironmentId { get; private set; }
    public long? ApiSpecId { get; private set; }
    public string Title { get; private set; } = default!;
    public DateTime StartsAt { get; private set; }
    public DateTime EndsAt { get; private set; }
    public bool IsRecurring { get; private set; }
    /// <summary>
    /// This and DurationMinutes are set only by CreateRecurring, so both stay null on one-off
    /// windows.
    /// </summary>
    public string? CronExpression { get; private set; }
    public int? DurationMinutes { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private MaintenanceWindow() { }

    /// <summary>
    /// Creates a one-off window scoped to a monitor. Unlike the environment and API-spec factories,
    /// it does not check monitorId.
    /// </summary>
    public static MaintenanceWindow Create(
        long organizationId,
        long monitorId,
        string title,
        DateTime startsAt,
        DateTime endsAt)
    {
        // Validation happens before anything is built, so an invalid title or time range never
        // produces an instance.
        ValidateTimeRange(title, startsAt, endsAt);

        return new MaintenanceWindow
        {
            OrganizationId = organizationId,
            Scope = MaintenanceWindowScope.Monitor,
            MonitorId = monitorId,
            Title = title.Trim(),
            StartsAt = startsAt,
            EndsAt = endsAt,
            IsRecurring = false
        };
    }

    public static MaintenanceWindow CreateForEnvironment(
        long organizationId,
        long environmentId,
        string title,
        DateTime startsAt,
        DateTime endsAt)
    {
        // The title and time range are checked before the id. When both are bad, the title or
        // range error is the one reported.
        ValidateTimeRange(title, startsAt, endsAt);

        if (environmentId <= 0)
            throw new ArgumentException("EnvironmentId must be positive.", nameof(environmentId));

        return new MaintenanceWindow
        {
            OrganizationId = organizationId,
            Scope = MaintenanceWindowScope.Environment,
            EnvironmentId = environmentId,
            Title = title.Trim(),
            StartsAt = startsAt,
            EndsAt = endsAt,
            IsRecurring = false
        };
    }

    public static MaintenanceWindow CreateForApiSpec(
        long organizationId,
        long apiSpecId,
        string title,
        DateTime startsAt,
        DateTime endsAt)
    {
        ValidateTimeRange(title, startsAt, endsAt);

        if (apiSpecId <= 0)
            throw new ArgumentException("ApiSpecId must be positive.", nameof(apiSpecId));

        return new MaintenanceWindow
        {
            OrganizationId = organizationId,
            Scope = MaintenanceWindowScope.ApiSpec,
            ApiSpecId = apiSpecId,
            Title = title.Trim(),
            StartsAt = startsAt,
            EndsAt = endsAt,
            IsRecurring = false
        };
    }

    /// <summary>
    /// Monitor scope requires no monitorId. Ids that do not match the scope are stored as passed,
    /// not cleared.
    /// </summary>
    public static MaintenanceWindow CreateRecurring(
        long organizationId,
        MaintenanceWindowScope scope,
        string title,
        string cronExpression,
        int durationMinutes,
        long? monitorId = null,
        long? environmentId = null,
        long? apiSpecId = null)
    {
        ValidateRecurring(title, cronExpression, durationMinutes);

        // For example, Environment scope with environmentId null or 0 throws, while 5 passes. The
        // ApiSpec check below follows the same pattern.
        if (scope == MaintenanceWindowScope.Environment && (!environmentId.HasValue || environmentId <= 0))
            throw new ArgumentException("EnvironmentId must be positive for environment scope.", nameof(environmentId));
        if (scope == MaintenanceWindowScope.ApiSpec && (!apiSpecId.HasValue || apiSpecId <= 0))
            throw new ArgumentException("ApiSpecId must be positive for apiSpec scope.", nameof(apiSpecId));

        // On a recurring window, StartsAt and EndsAt hold only the creation time and that time
        // plus the duration. For example, 90 minutes created at 10:00 UTC gives 10:00–11:30.
        // IsActive does not read these fields for recurring windows.
        var now = DateTime.UtcNow;
        var nextEnd = now.AddMinutes(durationMinutes);

        return new MaintenanceWindow
        {
            OrganizationId = organizationId,
            Scope = scope,
            MonitorId = monitorId,
            EnvironmentId = environmentId,
            ApiSpecId = apiSpecId,
            Title = title.Trim(),
            StartsAt = now,
            EndsAt = nextEnd,
            IsRecurring = true,
            CronExpression = cronExpression.Trim(),
            DurationMinutes = durationMinutes
        };
    }

    /// <summary>
    /// Handles only one-off windows; for any recurring window it returns false.
    /// </summary>
    public bool IsActive(DateTime utcNow)
    {
        if (IsRecurring)
            return false;

        // Both ends are inclusive, so a utcNow exactly equal to EndsAt still counts as active.
        // DateTime comparison ignores Kind, so callers must pass UTC to match the stored times.
        return StartsAt <= utcNow && utcNow <= EndsAt;
    }

    /// <summary>
    /// The checker receives the cron expression, the duration in minutes and utcNow, and decides
    /// whether a recurring window is active. One-off windows use the same inclusive range check as
    /// the other overload.
    /// </summary>
    public bool IsActive(DateTime utcNow, Func<string, int, DateTime, bool> recurringChecker)
    {
        if (!IsRecurring)
            return StartsAt <= utcNow && utcNow <= EndsAt;

        // A null checker, an empty cron expression or a missing duration makes a recurring window
        // inactive, with no exception.
        if (recurringChecker == null || string.IsNullOrEmpty(CronExpression) || !DurationMinutes.HasValue)
            return false;

        return recurringChecker(CronExpression, DurationMinutes.Value, utcNow);
    }

    /// <summary>
    /// No guard: repeated calls refresh DeletedAt and replace DeletedBy.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    private static void ValidateTimeRange(string title, DateTime startsAt, DateTime endsAt)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required.", nameof(title));
        // Equal start and end times are rejected, so a one-off window cannot have zero length.
        if (startsAt >= endsAt)
            throw new ArgumentException("StartsAt must be before EndsAt.", nameof(startsAt));
    }

    private static void ValidateRecurring(string title, string cronExpression, int durationMinutes)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException("Title is required.", nameof(title));
        if (string.IsNullOrWhiteSpace(cronExpression))
            throw new ArgumentException("CronExpression is required for recurring windows.", nameof(cronExpression));
        // Zero or a negative duration throws. There is no upper bound.
        if (durationMinutes <= 0)
            throw new ArgumentException("DurationMinutes must be positive.", nameof(durationMinutes));
    }
}
