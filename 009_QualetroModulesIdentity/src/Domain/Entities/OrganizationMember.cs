using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A user's membership of one organization, with a built-in role or, for
/// <see cref="MemberRole.Custom"/>, a custom role. A deactivated member keeps its row (SCIM or SSO
/// deprovisioning) and can be reactivated.
/// </summary>
public class OrganizationMember : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long UserId { get; private set; }
    public MemberRole Role { get; private set; }

    /// <summary>Set only while <see cref="Role"/> is <see cref="MemberRole.Custom"/>.</summary>
    public long? CustomRoleId { get; private set; }

    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// When the member first became active; a SCIM-provisioned member has none until the user
    /// signs in.
    /// </summary>
    public DateTime? ActivatedAt { get; private set; }

    public DateTime? DeactivatedAt { get; private set; }
    public long? DeactivatedBy { get; private set; }

    /// <summary>The identity provider's id for the member (SCIM externalId).</summary>
    public string? ExternalId { get; private set; }

    public ProvisioningSource ProvisioningSource { get; private set; }

    public Organization Organization { get; private set; } = null!;
    public User User { get; private set; } = null!;
    public CustomRole? CustomRole { get; private set; }

    public bool IsOwner => Role == MemberRole.Owner;

    private OrganizationMember() { }

    public static OrganizationMember Create(long organizationId, long userId, MemberRole role)
    {
        return new OrganizationMember
        {
            OrganizationId = organizationId,
            UserId = userId,
            Role = role,
            ActivatedAt = DateTime.UtcNow,
            ProvisioningSource = ProvisioningSource.Manual,
        };
    }

    public static OrganizationMember CreateFromScim(long organizationId, long userId, string? externalId, MemberRole role)
    {
        return new OrganizationMember
        {
            OrganizationId = organizationId,
            UserId = userId,
            Role = role,
            ExternalId = externalId,
            ProvisioningSource = ProvisioningSource.Scim,
        };
    }

    /// <summary>Changes to a built-in role, dropping any custom role.</summary>
    public void ChangeRole(MemberRole role)
    {
        Role = role;
        if (role != MemberRole.Custom)
        {
            CustomRoleId = null;
        }
    }

    public void AssignCustomRole(long customRoleId)
    {
        Role = MemberRole.Custom;
        CustomRoleId = customRoleId;
    }

    public void SetExternalId(string? externalId) => ExternalId = externalId;

    public void Deactivate(long? actorUserId = null)
    {
        IsActive = false;
        DeactivatedAt = DateTime.UtcNow;
        DeactivatedBy = actorUserId;
    }

    public void Reactivate()
    {
        IsActive = true;
        DeactivatedAt = null;
        DeactivatedBy = null;
    }
}
