using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// One security-relevant event (see <see cref="SecurityEventTypes"/>) with its outcome
/// (<see cref="SecurityActions"/>). Rows are written once and never changed; a null OrganizationId
/// marks a system event.
/// </summary>
public class SecurityAuditLog : Entity, INullableTenantEntity
{
    public string EventType { get; private set; } = null!;
    public string Action { get; private set; } = null!;
    public string Actor { get; private set; } = null!;
    public string? ActorEmail { get; private set; }
    public string? ActorIpAddress { get; private set; }
    public string? UserAgent { get; private set; }
    /// <summary>
    /// Null for system events that belong to no organization, hence INullableTenantEntity rather
    /// than ITenantEntity.
    /// </summary>
    public long? OrganizationId { get; private set; }
    public long? TargetUserId { get; private set; }
    public string? TargetEntityType { get; private set; }
    public string? TargetEntityId { get; private set; }
    public string? Details { get; private set; }
    public string? FailureReason { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private SecurityAuditLog() { }

    /// <summary>
    /// Stores every value exactly as given, with no trimming or lower-casing, so the email keeps
    /// the caller's casing. CreatedAt is taken in UTC at this call. The class has no method that
    /// changes a row later.
    /// </summary>
    public static SecurityAuditLog Create(
        string eventType,
        string action,
        string actor,
        string? actorEmail,
        string? actorIpAddress,
        string? userAgent,
        long? organizationId,
        long? targetUserId,
        string? targetEntityType,
        string? targetEntityId,
        string? details,
        string? failureReason)
    {
        return new SecurityAuditLog
        {
            EventType = eventType,
            Action = action,
            Actor = actor,
            ActorEmail = actorEmail,
            ActorIpAddress = actorIpAddress,
            UserAgent = userAgent,
            OrganizationId = organizationId,
            TargetUserId = targetUserId,
            TargetEntityType = targetEntityType,
            TargetEntityId = targetEntityId,
            Details = details,
            FailureReason = failureReason,
            CreatedAt = DateTime.UtcNow,
        };
    }
}
