/*
 * Carries one audit log entry, describing an action on an entity of an API spec and who took it.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetApiDesignAuditLog;

/// <summary>
/// ActorType and ActorApiKeyName default to null when the caller omits them.
/// </summary>
public record ApiDesignAuditLogDto(
    Guid Id,
    Guid SpecPublicId,
    string SpecName,
    string EntityType,
    Guid EntityPublicId,
    string Action,
    string ActorUserName,
    string? ChangedFields,
    string? Details,
    DateTime CreatedAt,
    AuditActorType? ActorType = null,
    string? ActorApiKeyName = null);
