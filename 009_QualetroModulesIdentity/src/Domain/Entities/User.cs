using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Regions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A person who signs in through Auth0 (or is provisioned by SCIM with a placeholder subject).
/// Email is stored lower-cased; memberships live in <see cref="OrganizationMember"/>.
/// </summary>
public class User : AuditableEntity
{
    public string Auth0Id { get; private set; } = null!;
    public string Email { get; private set; } = null!;
    public string? Name { get; private set; }
    public string? AvatarUrl { get; private set; }
    public string? PreferredTimeZone { get; private set; }

    /// <summary>Region of the deployment that created the user.</summary>
    public RegionCode Region { get; private set; }

    public DateTime? EmailVerifiedAt { get; private set; }
    public bool HasCompletedOnboarding { get; private set; }
    public DateTime? LastLoginAt { get; private set; }

    private User() { }

    public static User Create(
        string auth0Id,
        string email,
        string? name,
        string? avatarUrl,
        RegionCode currentRegion,
        bool isEmailVerified,
        string? preferredTimeZone)
    {
        return new User
        {
            Auth0Id = auth0Id,
            Email = email.Trim().ToLowerInvariant(),
            Name = name,
            AvatarUrl = avatarUrl,
            Region = currentRegion,
            EmailVerifiedAt = isEmailVerified ? DateTime.UtcNow : null,
            PreferredTimeZone = preferredTimeZone,
        };
    }

    /// <summary>
    /// The SCIM form: the email is not verified by Auth0 and no time zone is known yet.
    /// </summary>
    public static User Create(string auth0Sub, string email, string? name, string? picture, RegionCode region)
        => Create(auth0Sub, email, name, picture, region, isEmailVerified: false, preferredTimeZone: null);

    /// <summary>Records the first successful email verification; later calls keep that time.</summary>
    public void MarkEmailVerified() => EmailVerifiedAt ??= DateTime.UtcNow;

    public void CompleteOnboarding() => HasCompletedOnboarding = true;

    public void UpdateProfile(string? name, string? avatarUrl)
    {
        Name = name;
        AvatarUrl = avatarUrl;
    }

    public void SetPreferredTimeZone(string? preferredTimeZone) => PreferredTimeZone = preferredTimeZone;
}
