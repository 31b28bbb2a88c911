namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// A security-sensitive action recorded for the audit trail.
/// </summary>
public sealed record SecurityAuditLogDto(
    Guid Id,
    string EventType,
    string Action,
    string Actor,
    string? ActorEmail,
    string? ActorIpAddress,
    string? UserAgent,
    Guid? TargetUserPublicId,
    string? TargetEntityType,
    string? TargetEntityId,
    string? Details,
    string? FailureReason,
    DateTime CreatedAt);

/// <summary>A page of security-audit entries plus the total count.</summary>
public sealed record SecurityAuditLogPagedResult(IReadOnlyList<SecurityAuditLogDto> Items, int TotalCount, int Skip, int Take);
