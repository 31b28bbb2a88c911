using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// One audit-trail line of a specification: who (user, API key or MCP client) did what to which
/// entity. Rows are only ever added.
/// </summary>
public class ApiDesignAuditEntry : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public string EntityType { get; private set; } = string.Empty;
    public Guid EntityPublicId { get; private set; }
    public string Action { get; private set; } = string.Empty;
    public long ActorUserId { get; private set; }
    public string? ActorUserName { get; private set; }
    /// <summary>Null when the actor could not be resolved (unauthenticated call).</summary>
    public AuditActorType? ActorType { get; private set; }
    public string? ActorApiKeyName { get; private set; }
    public string? ChangedFields { get; private set; }
    public string? Details { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private ApiDesignAuditEntry() { }

    public static ApiDesignAuditEntry Create(
        long organizationId,
        long apiSpecificationId,
        string entityType,
        Guid entityPublicId,
        string action,
        long actorUserId,
        string? actorUserName = null,
        string? changedFields = null,
        string? details = null,
        AuditActorType? actorType = null,
        string? actorApiKeyName = null)
    {
        return new ApiDesignAuditEntry
        {
            OrganizationId = organizationId,
            ApiSpecificationId = apiSpecificationId,
            EntityType = entityType,
            EntityPublicId = entityPublicId,
            Action = action,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            ChangedFields = changedFields,
            Details = details,
            ActorType = actorType,
            ActorApiKeyName = actorApiKeyName,
            CreatedAt = DateTime.UtcNow
        };
    }
}
