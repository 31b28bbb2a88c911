using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A group pushed by an identity provider over SCIM. Its members are organization members; group
/// names feed the <see cref="ScimGroupRoleMapping"/> rules.
/// </summary>
public class ScimGroup : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string DisplayName { get; private set; } = null!;
    public string? ExternalId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// AddMember and ReplaceMembers skip ids already present, which matches the pair key of
    /// ScimGroupMember.
    /// </summary>
    public ICollection<ScimGroupMember> Members { get; private set; } = new List<ScimGroupMember>();

    private ScimGroup() { }

    public static ScimGroup Create(long organizationId, string displayName, string? externalId)
    {
        return new ScimGroup
        {
            OrganizationId = organizationId,
            DisplayName = displayName.Trim(),
            ExternalId = externalId,
        };
    }

    public void Rename(string displayName) => DisplayName = displayName.Trim();

    public void SetExternalId(string? externalId) => ExternalId = externalId;

    /// <summary>Adds the member unless it is in the group already.</summary>
    public void AddMember(long organizationMemberId)
    {
        if (Members.All(m => m.OrganizationMemberId != organizationMemberId))
        {
            Members.Add(ScimGroupMember.Create(Id, organizationMemberId));
        }
    }

    public void RemoveMember(long organizationMemberId)
    {
        // ToList copies the matches first, because removing from Members while enumerating it
        // would throw.
        foreach (var member in Members.Where(m => m.OrganizationMemberId == organizationMemberId).ToList())
        {
            Members.Remove(member);
        }
    }

    /// <summary>Makes the group hold exactly the given members.</summary>
    public void ReplaceMembers(IEnumerable<long> organizationMemberIds)
    {
        // A set drops duplicate ids in the input, so each member is added once.
        var wanted = organizationMemberIds.ToHashSet();
        foreach (var member in Members.Where(m => !wanted.Contains(m.OrganizationMemberId)).ToList())
        {
            Members.Remove(member);
        }

        // AddMember skips ids already present, so only new ids create links. Members {1,2} with
        // wanted {2,3} end as {2,3}: 1 is removed and 3 is added.
        foreach (var id in wanted)
        {
            AddMember(id);
        }
    }

    /// <summary>
    /// Soft delete; the member links are left as they are.
    /// </summary>
    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }
}
