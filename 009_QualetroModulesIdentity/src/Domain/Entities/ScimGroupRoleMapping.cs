using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// Rule that gives members of an external (IdP) group a custom role and, optionally, a team. When
/// several rules match, the highest Priority wins.
/// </summary>
public class ScimGroupRoleMapping : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string ExternalGroupName { get; private set; } = null!;
    public string? ExternalGroupId { get; private set; }
    public long CustomRoleId { get; private set; }
    public long? TeamId { get; private set; }
    public int Priority { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public CustomRole CustomRole { get; private set; } = null!;
    public Team? Team { get; private set; }

    private ScimGroupRoleMapping() { }

    /// <summary>
    /// Only the group name is trimmed; the external id is stored as given.
    /// </summary>
    public static ScimGroupRoleMapping Create(
        long organizationId,
        string externalGroupName,
        long customRoleId,
        string? externalGroupId,
        long? teamId,
        int priority)
    {
        return new ScimGroupRoleMapping
        {
            OrganizationId = organizationId,
            ExternalGroupName = externalGroupName.Trim(),
            CustomRoleId = customRoleId,
            ExternalGroupId = externalGroupId,
            TeamId = teamId,
            Priority = priority,
        };
    }

    /// <summary>Each argument left null (or a blank name) keeps the current value.</summary>
    public void Update(string? externalGroupName, string? externalGroupId, long? customRoleId, long? teamId, int? priority)
    {
        // A blank or whitespace-only name is ignored, so the name cannot be emptied here.
        if (!string.IsNullOrWhiteSpace(externalGroupName)) ExternalGroupName = externalGroupName.Trim();
        // Null keeps the stored id, so the external id cannot be cleared through this method.
        if (externalGroupId is not null) ExternalGroupId = externalGroupId;
        if (customRoleId.HasValue) CustomRoleId = customRoleId.Value;
        // Null keeps the team; ClearTeam is the only member of this class that removes it.
        if (teamId.HasValue) TeamId = teamId;
        // Priority 0 is a real value and is applied; only null keeps the current one.
        if (priority.HasValue) Priority = priority.Value;
    }

    public void ClearTeam() => TeamId = null;

    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }
}
