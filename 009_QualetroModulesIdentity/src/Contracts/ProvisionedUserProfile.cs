namespace Qualetro.Modules.Identity.Contracts;

/// <summary>User profile information from provisioning - domain-specific.</summary>
/// <param name="Email">User's email address (required).</param>
/// <param name="FirstName">User's first name (optional).</param>
/// <param name="LastName">User's last name (optional).</param>
/// <param name="AvatarUrl">URL to the user's avatar image (optional).</param>
/// <param name="Groups">Groups the user belongs to – used for role mapping.</param>
public record ProvisionedUserProfile(
    string Email,
    string? FirstName,
    string? LastName,
    string? AvatarUrl,
    IReadOnlyList<string> Groups);
