using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// The plan that retires an endpoint or a spec version ("endpoint" / "specVersion" in EntityType):
/// PendingApproval -&gt; Announced -&gt; GracePeriod -&gt; SunsetPhase -&gt; Retired, with
/// Rejected and Cancelled as dead ends. The sunset policy (rate limiting, warning header, automatic
/// shutdown) applies while the plan runs.
/// </summary>
public class DeprecationPlan : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string EntityType { get; private set; } = string.Empty;
    public long EntityId { get; private set; }
    public DeprecationPhase Phase { get; private set; }
    public DateTimeOffset AnnouncedAt { get; private set; }
    public DateTimeOffset SunsetAt { get; private set; }
    public long? SuccessorEndpointId { get; private set; }
    public Endpoint? SuccessorEndpoint { get; private set; }
    public Guid? SuccessorSpecPublicId { get; private set; }
    public string? MigrationGuide { get; private set; }

    // Sunset policy
    public bool EnableRateLimiting { get; private set; } = true;
    public int RateLimitReductionPercent { get; private set; } = 50;
    public bool EnableWarningHeader { get; private set; } = true;
    public bool AutoShutdown { get; private set; }
    public int SoftShutdownDays { get; private set; }

    // Approval workflow
    public DateTimeOffset? ApprovedAt { get; private set; }
    public long? ApprovedByUserId { get; private set; }
    public DateTimeOffset? RejectedAt { get; private set; }
    public long? RejectedByUserId { get; private set; }
    public string? RejectionComment { get; private set; }

    // Last forced phase advance
    public DateTimeOffset? ForceAdvancedAt { get; private set; }
    public long? ForceAdvancedByUserId { get; private set; }
    public string? ForceAdvanceJustification { get; private set; }

    // Soft delete
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    /// <summary>Retired, cancelled and rejected plans are frozen.</summary>
    public bool IsActive => Phase is not (DeprecationPhase.Retired or DeprecationPhase.Cancelled or DeprecationPhase.Rejected);

    private DeprecationPlan() { }

    /// <summary>
    /// A plan that needs approval starts in PendingApproval, any other is announced at once.
    /// </summary>
    public static DeprecationPlan Create(
        string entityType,
        long entityId,
        DateTimeOffset sunsetAt,
        long organizationId,
        long projectId,
        long? successorEndpointId = null,
        Guid? successorSpecPublicId = null,
        string? migrationGuide = null,
        bool requiresApproval = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entityType);

        return new DeprecationPlan
        {
            EntityType = entityType,
            EntityId = entityId,
            SunsetAt = sunsetAt,
            OrganizationId = organizationId,
            ProjectId = projectId,
            SuccessorEndpointId = successorEndpointId,
            SuccessorSpecPublicId = successorSpecPublicId,
            MigrationGuide = migrationGuide,
            Phase = requiresApproval ? DeprecationPhase.PendingApproval : DeprecationPhase.Announced,
            AnnouncedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>Moves a pending plan to Announced; the announcement date is the approval date.</summary>
    public void Approve(long approverUserId)
    {
        if (Phase != DeprecationPhase.PendingApproval)
            throw new InvalidOperationException("Only a plan pending approval can be approved.");
        Phase = DeprecationPhase.Announced;
        ApprovedAt = DateTimeOffset.UtcNow;
        ApprovedByUserId = approverUserId;
        AnnouncedAt = ApprovedAt.Value;
    }

    public void Reject(long rejectorUserId, string? comment)
    {
        if (Phase != DeprecationPhase.PendingApproval)
            throw new InvalidOperationException("Only a plan pending approval can be rejected.");
        Phase = DeprecationPhase.Rejected;
        RejectedAt = DateTimeOffset.UtcNow;
        RejectedByUserId = rejectorUserId;
        RejectionComment = comment;
    }

    public void AdvanceToGracePeriod()
    {
        if (Phase != DeprecationPhase.Announced)
            throw new InvalidOperationException($"Cannot move a plan in {Phase} to the grace period.");
        Phase = DeprecationPhase.GracePeriod;
    }

    public void AdvanceToSunsetPhase()
    {
        if (Phase != DeprecationPhase.GracePeriod)
            throw new InvalidOperationException($"Cannot move a plan in {Phase} to the sunset phase.");
        Phase = DeprecationPhase.SunsetPhase;
    }

    public void Retire()
    {
        if (!IsActive)
            throw new InvalidOperationException($"Cannot retire a plan in {Phase}.");
        Phase = DeprecationPhase.Retired;
    }

    public void Cancel()
    {
        if (!IsActive)
            throw new InvalidOperationException($"Cannot cancel a plan in {Phase}.");
        Phase = DeprecationPhase.Cancelled;
    }

    /// <summary>Records who forced the next phase and why; the caller then advances the plan.</summary>
    public void RecordForceAdvance(long actorUserId, string justification)
    {
        ForceAdvancedAt = DateTimeOffset.UtcNow;
        ForceAdvancedByUserId = actorUserId;
        ForceAdvanceJustification = justification;
    }

    public void ExtendSunsetDate(DateTimeOffset sunsetAt) => SunsetAt = sunsetAt;

    public void UpdateMigrationGuide(string? migrationGuide) => MigrationGuide = migrationGuide;

    public void UpdateSuccessor(long? successorEndpointId, Guid? successorSpecPublicId)
    {
        SuccessorEndpointId = successorEndpointId;
        SuccessorSpecPublicId = successorSpecPublicId;
    }

    /// <summary>Only the values given change; the reduction is kept within 0-100 percent.</summary>
    public void UpdateSunsetPolicy(
        bool? enableRateLimiting,
        int? rateLimitReductionPercent,
        bool? enableWarningHeader,
        bool? autoShutdown,
        int? softShutdownDays)
    {
        if (enableRateLimiting.HasValue) EnableRateLimiting = enableRateLimiting.Value;
        if (rateLimitReductionPercent.HasValue) RateLimitReductionPercent = Math.Clamp(rateLimitReductionPercent.Value, 0, 100);
        if (enableWarningHeader.HasValue) EnableWarningHeader = enableWarningHeader.Value;
        if (autoShutdown.HasValue) AutoShutdown = autoShutdown.Value;
        if (softShutdownDays.HasValue) SoftShutdownDays = Math.Max(0, softShutdownDays.Value);
    }
}
