/*
 * Immutable positional record holding one security audit log entry. Only PublicId, EventType,
 * Action, Actor and CreatedAt are non-nullable.
 */
namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

internal record SecurityAuditLogRow(
    Guid PublicId,
    string EventType,
    string Action,
    string Actor,
    string? ActorEmail,
    string? ActorIpAddress,
    string? UserAgent,
    long? TargetUserId,
    string? TargetEntityType,
    string? TargetEntityId,
    string? Details,
    string? FailureReason,
    DateTime CreatedAt);
