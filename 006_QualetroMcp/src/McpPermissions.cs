using Qualetro.Shared.Authorization;

namespace Qualetro.Mcp;

/// <summary>
/// Permission names for <see cref="RequireMcpPermissionAttribute"/>, taken from the canonical
/// <see cref="Permissions"/> so tools and API-key scopes compare the same strings.
/// </summary>
public static class McpPermissions
{
    public const string SpecsRead = Permissions.SpecsRead;
    public const string SpecsWrite = Permissions.SpecsWrite;
    public const string SpecsPublish = Permissions.SpecsPublish;
    public const string SpecsDelete = Permissions.SpecsDelete;
}
