using Qualetro.Shared.Authorization;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Checks the <c>specs:publish</c> permission for the current member — plus the
/// API-key scope check when the caller is authenticated by an API key. Freezing a spec
/// version (environment promotion) and publishing it are destructive actions, so
/// both require that permission.
/// </summary>
public class FreezePermissionGuard : IFreezePermissionGuard
{
    private readonly IAuthorizationContext _authorizationContext;

    public FreezePermissionGuard(IAuthorizationContext authorizationContext)
    {
        _authorizationContext = authorizationContext;
    }

    public Task EnsureCanFreezeAsync(string environmentName, CancellationToken cancellationToken = default)
        => EnsureHasPublishPermissionAsync("Promoting to " + environmentName + " freezes the version", cancellationToken);

    public Task EnsureCanPublishAsync(CancellationToken cancellationToken = default)
        => EnsureHasPublishPermissionAsync("Scheduling a publish releases the version", cancellationToken);

    private async Task EnsureHasPublishPermissionAsync(string action, CancellationToken cancellationToken)
    {
        var role = await _authorizationContext.GetCurrentRoleAsync(cancellationToken);
        if (role is null)
        {
            // A caller with no role in the organization is rejected before any permission lookup.
            throw new ForbiddenException("You are not a member of this organization.", "NOT_A_MEMBER");
        }

        // A custom role reads its granted permissions from the context; any other role
        // resolves against RolePermissions.
        var hasPermission = role == MemberRole.Custom
            ? (await _authorizationContext.GetCustomPermissionsAsync(cancellationToken))?.Contains("specs:publish") == true
            : RolePermissions.HasPermission(role.Value, "specs:publish");

        if (!hasPermission)
        {
            throw new ForbiddenException(
                action + " — that requires the 'specs:publish' permission.",
                "INSUFFICIENT_PERMISSIONS");
        }

        // An API key's permission grant is only honored alongside the key's declared scopes.
        if (_authorizationContext.IsApiKeyAuthenticated)
        {
            // The API-key scope check applies only after the role check passes; both must allow
            // the action.
            var requiredPermission = "specs:publish";
            var scopes = _authorizationContext.ApiKeyScopes;

            // A null scope list skips this check, so only a key with declared scopes lacking
            // specs:publish is refused.
            if (scopes is not null &&
                !scopes.Any(s => string.Equals(s.Permission, requiredPermission, StringComparison.Ordinal)))
            {
                throw new ForbiddenException(
                    action + " — this API key does not have the required scope: " + requiredPermission,
                    "API_KEY_SCOPE_DENIED");
            }
        }
    }
}
