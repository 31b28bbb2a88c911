namespace Qualetro.Shared.Authorization;

/// <summary>
/// Permissions of the built-in organization roles. <see cref="MemberRole.Custom"/> has none here:
/// its grants come from the member's custom role.
/// </summary>
public static class RolePermissions
{
    private static readonly IReadOnlySet<string> None = new HashSet<string>();

    /// <summary>Owner: everything.</summary>
    private static readonly IReadOnlySet<string> Owner = new HashSet<string>(Permissions.All);

    /// <summary>Admin: everything except deleting the organization and managing its billing.</summary>
    private static readonly IReadOnlySet<string> Admin = new HashSet<string>(Permissions.All.Except(
    [
        Permissions.OrgDelete, Permissions.OrgManageBilling, Permissions.BillingManage,
    ]));

    /// <summary>Member: the project work of every module, without organization, billing and AI administration
    /// or deleting and re-assigning projects.</summary>
    private static readonly IReadOnlySet<string> Member = new HashSet<string>(Permissions.All.Where(p =>
        !p.StartsWith("org:", StringComparison.Ordinal) &&
        p is not Permissions.BillingManage and not Permissions.AiManage
            and not Permissions.ProjectsDelete and not Permissions.ProjectsManageMembers
            and not Permissions.DocsManagePortal));

    public static IReadOnlySet<string> GetPermissions(MemberRole role) => role switch
    {
        MemberRole.Owner => Owner,
        MemberRole.Admin => Admin,
        MemberRole.Member => Member,
        _ => None,
    };

    public static bool HasPermission(MemberRole role, string permission) =>
        GetPermissions(role).Contains(permission);
}
