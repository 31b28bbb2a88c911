namespace Qualetro.Shared.Authorization;

/// <summary>
/// A team's access level on a project. Ordered: a higher value includes every lower one, and
/// <see cref="Editor"/> and above count as writes.
/// </summary>
public enum TeamProjectRole
{
    Viewer = 0,
    Editor = 1,
    Admin = 2,
}
