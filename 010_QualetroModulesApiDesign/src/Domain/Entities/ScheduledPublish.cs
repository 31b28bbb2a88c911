/*
 * Tracks a publish of one spec version that is deferred to a UTC time. Its status moves once from
 * Pending to Executed, Cancelled or Failed. Create checks that the time is UTC and still in the
 * future, sets the status to Pending and records the creator through SetCreated. Each transition
 * method throws unless the status is still Pending, so a row can leave Pending only once. IsDue
 * reads the clock on every access and is true only for pending rows whose time has arrived.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Represents a deferred publish/release operation for a spec version.
/// A background job picks up due rows (ScheduledFor &lt;= UtcNow) and executes them.
/// </summary>
public class ScheduledPublish : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long SpecVersionId { get; private set; }
    public PublishTarget PublishTarget { get; private set; }
    public long? TargetEnvironmentId { get; private set; }
    public string? ReleaseNotes { get; private set; }
    public DateTime ScheduledFor { get; private set; }
    public ScheduledPublishStatus Status { get; private set; }
    public DateTime? ExecutedAt { get; private set; }
    public DateTime? CancelledAt { get; private set; }
    public long? CancelledBy { get; private set; }
    public string? FailureReason { get; private set; }

    private ScheduledPublish() { }

    public static ScheduledPublish Create(
        long specVersionId,
        PublishTarget publishTarget,
        DateTime scheduledFor,
        string? releaseNotes,
        long createdBy,
        long? targetEnvironmentId = null)
    {
        // Rejects Local and Unspecified kinds, such as a DateTime parsed without an offset, so the
        // comparison with UtcNow below always compares UTC values.
        if (scheduledFor.Kind != DateTimeKind.Utc)
            throw new ArgumentException("ScheduledFor must be in UTC.", nameof(scheduledFor));

        // A time equal to now counts as past and is rejected; anything later, even by one tick,
        // passes.
        if (scheduledFor <= DateTime.UtcNow)
            throw new ArgumentException("ScheduledFor must be in the future.", nameof(scheduledFor));

        var scheduledPublish = new ScheduledPublish
        {
            SpecVersionId = specVersionId,
            PublishTarget = publishTarget,
            ReleaseNotes = releaseNotes?.Trim(),
            ScheduledFor = scheduledFor,
            Status = ScheduledPublishStatus.Pending,
            TargetEnvironmentId = targetEnvironmentId,
        };
        // Creator details are recorded through the base class after the object is built, so the
        // returned instance already carries them.
        scheduledPublish.SetCreated(createdBy);
        return scheduledPublish;
    }

    public void MarkExecuted()
    {
        // A second call, or a call after a cancel or failure, throws instead of overwriting
        // ExecutedAt.
        if (Status != ScheduledPublishStatus.Pending)
            throw new InvalidOperationException("Only pending scheduled publishes can be marked as executed.");

        Status = ScheduledPublishStatus.Executed;
        ExecutedAt = DateTime.UtcNow;
    }

    public void Cancel(long? cancelledBy = null)
    {
        // An executed, failed or already cancelled row cannot be cancelled.
        if (Status != ScheduledPublishStatus.Pending)
            throw new InvalidOperationException("Only pending scheduled publishes can be cancelled.");

        Status = ScheduledPublishStatus.Cancelled;
        CancelledAt = DateTime.UtcNow;
        CancelledBy = cancelledBy;
    }

    public void MarkFailed(string reason)
    {
        // Status is checked before the reason. A non-pending row therefore throws
        // InvalidOperationException even when the reason is blank, while a pending row with a
        // blank reason throws ArgumentException and stays Pending.
        if (Status != ScheduledPublishStatus.Pending)
            throw new InvalidOperationException("Only pending scheduled publishes can be marked as failed.");

        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // No failure timestamp is stored; the trimmed FailureReason is the only record besides the
        // status.
        Status = ScheduledPublishStatus.Failed;
        FailureReason = reason.Trim();
    }

    /// <summary>
    /// Create refuses times at or before now, so a new row is never due when it is created and only
    /// becomes due as the clock passes ScheduledFor.
    /// </summary>
    public bool IsDue => Status == ScheduledPublishStatus.Pending && ScheduledFor <= DateTime.UtcNow;
}
