using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Authorization;

namespace Qualetro.Mcp.Infrastructure;

/// <summary>
/// The tools/list filter that applies <see cref="McpToolsets"/> and [RequireMcpPermission]: an API
/// key with scopes sees every tool its scopes allow; a signed-in (OAuth) caller sees every tool
/// the organization role allows; anyone else sees the core toolsets and those enabled on the
/// session with enable_toolset. The modes match what list_toolsets reports. Only the listing is
/// filtered: hidden tools stay callable, and the request pipeline still checks permissions.
/// </summary>
public static class McpToolVisibilityFilter
{
    public static McpRequestFilter<ListToolsRequestParams, ListToolsResult> ListToolsFilter { get; } = next => async (request, cancellationToken) =>
    {
        var result = await next(request, cancellationToken);
        var services = request.Services;
        if (services is null)
            return result;

        var session = services.GetService<McpSessionStore>()?.Get(request.Server.SessionId ?? "default");
        var currentUser = services.GetService<ICurrentUserService>();

        Func<string, bool> visible;
        var scopes = currentUser is { IsApiKeyAuthenticated: true } ? currentUser.ApiKeyScopes : null;
        if (scopes is { Count: > 0 })
        {
            visible = tool => McpToolsets.ScopesAllow(scopes, tool);
        }
        else if (currentUser is { IsAuthenticated: true, IsApiKeyAuthenticated: false }
                 && await RolePermissionsAsync(services, cancellationToken) is { } rolePermissions)
        {
            visible = tool => McpToolsets.PermissionsAllow(rolePermissions, tool);
        }
        else
        {
            visible = tool => McpToolsets.IsVisible(tool, session);
        }

        result.Tools = result.Tools.Where(t => visible(t.Name)).ToList();
        return result;
    };

    /// <summary>The caller's permissions from the organization role, or null when no role resolves.</summary>
    private static async Task<IReadOnlySet<string>?> RolePermissionsAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        var authorizationContext = services.GetService<IAuthorizationContext>();
        if (authorizationContext is null)
            return null;
        var role = await authorizationContext.GetCurrentRoleAsync(cancellationToken);
        if (!role.HasValue)
            return null;
        return role.Value == MemberRole.Custom
            ? (await authorizationContext.GetCustomPermissionsAsync(cancellationToken))?.ToHashSet(StringComparer.Ordinal)
            : RolePermissions.GetPermissions(role.Value);
    }
}
