using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// An invitation to join an organization, sent by email and accepted through its Token. A Custom
/// role invite also names the custom role.
/// </summary>
public class OrganizationInvite : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Email { get; private set; } = null!;
    public MemberRole Role { get; private set; }
    public long? CustomRoleId { get; private set; }

    /// <summary>Id of the user who sent the invite.</summary>
    public long InvitedBy { get; private set; }

    /// <summary>Opaque URL-safe token carried by the invite link.</summary>
    public string Token { get; private set; } = null!;

    public InviteStatus Status { get; private set; }
    public DateTime ExpiresAt { get; private set; }
    public DateTime? AcceptedAt { get; private set; }

    public Organization Organization { get; private set; } = null!;
    public CustomRole? CustomRole { get; private set; }

    public bool IsExpired => ExpiresAt <= DateTime.UtcNow;

    /// <summary>Only a pending invite that has not expired can be accepted.</summary>
    public bool CanBeAccepted => Status == InviteStatus.Pending && !IsExpired;

    private OrganizationInvite() { }

    public static OrganizationInvite Create(
        long organizationId,
        string email,
        MemberRole role,
        long invitedBy,
        int expirationDays = 7,
        long? customRoleId = null)
    {
        return new OrganizationInvite
        {
            OrganizationId = organizationId,
            Email = email.Trim().ToLowerInvariant(),
            Role = role,
            CustomRoleId = role == MemberRole.Custom ? customRoleId : null,
            InvitedBy = invitedBy,
            Token = SecureTokens.GenerateBase64Url(),
            Status = InviteStatus.Pending,
            ExpiresAt = DateTime.UtcNow.AddDays(expirationDays),
        };
    }

    public void Accept()
    {
        if (!CanBeAccepted)
        {
            throw new InvalidOperationException($"Invite cannot be accepted in status {Status}.");
        }

        Status = InviteStatus.Accepted;
        AcceptedAt = DateTime.UtcNow;
    }

    /// <summary>Revokes a pending invite; an invite in any other status keeps it.</summary>
    public void Revoke()
    {
        if (Status == InviteStatus.Pending)
        {
            Status = InviteStatus.Revoked;
        }
    }
}
