/*
 * Declares the permission strings a request type requires; only one instance is allowed per class,
 * so every permission goes in this list.
 */
namespace Qualetro.Shared.Authorization;

/// <summary>
/// Attribute for declaring permission requirements on commands and queries.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequirePermissionAttribute : Attribute
{
    public string[] Permissions { get; }

    public RequirePermissionAttribute(params string[] permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // An empty list is rejected.
        if (permissions.Length == 0)
            throw new ArgumentException("At least one permission must be specified.", nameof(permissions));

        Permissions = permissions;
    }
}
