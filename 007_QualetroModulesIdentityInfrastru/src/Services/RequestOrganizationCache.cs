using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// Scoped cache that stores organization context for the current request.
/// Avoids repeated DB lookups when multiple services need org info (e.g. API key + email sending).
/// </summary>
public sealed class RequestOrganizationCache
{
    /// <summary>
    /// All values stay null until Seed is called; Resolved distinguishes "seeded with nulls" from
    /// "not yet seeded".
    /// </summary>
    public long? OrganizationId { get; private set; }
    public Guid? OrganizationPublicId { get; private set; }
    public MemberRole? Role { get; private set; }
    public long? CustomRoleId { get; private set; }
    public bool Resolved { get; private set; }

    /// <summary>
    /// Seeding again overwrites every field, resetting role and custom role to null when omitted.
    /// </summary>
    public void Seed(long? organizationId, Guid? organizationPublicId, MemberRole? role = null, long? customRoleId = null)
    {
        OrganizationId = organizationId;
        OrganizationPublicId = organizationPublicId;
        Role = role;
        CustomRoleId = customRoleId;
        Resolved = true;
    }
}
