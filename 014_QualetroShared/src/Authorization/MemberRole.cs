namespace Qualetro.Shared.Authorization;

/// <summary>
/// A user's role in an organization. <see cref="Custom"/> takes its permissions from the
/// member's custom role instead of <see cref="RolePermissions"/>.
/// </summary>
public enum MemberRole
{
    Member = 0,
    Admin = 1,
    Owner = 2,
    Custom = 3,
}
