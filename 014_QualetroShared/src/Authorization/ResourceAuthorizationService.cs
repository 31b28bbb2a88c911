using Qualetro.Shared.Exceptions;

namespace Qualetro.Shared.Authorization;

/// <summary>
/// <see cref="IResourceAuthorizationService"/> over the same sources and rules as the
/// authorization pipeline: an active membership in the caller's organization, the project resolved
/// within that organization (a foreign or missing project is denied like an inaccessible one),
/// Owner/Admin bypassing the team ACL, and locked projects being read-only.
/// </summary>
public sealed class ResourceAuthorizationService : IResourceAuthorizationService
{
    private readonly IAuthorizationContext _authorizationContext;
    private readonly IProjectIdResolver _projectIdResolver;
    private readonly ITeamProjectAccessChecker _teamProjectAccessChecker;

    public ResourceAuthorizationService(
        IAuthorizationContext authorizationContext,
        IProjectIdResolver projectIdResolver,
        ITeamProjectAccessChecker teamProjectAccessChecker)
    {
        _authorizationContext = authorizationContext;
        _projectIdResolver = projectIdResolver;
        _teamProjectAccessChecker = teamProjectAccessChecker;
    }

    /// <summary>
    /// Viewer is the lowest team role, so any team grant on the project passes, and no organization
    /// permission is checked.
    /// </summary>
    public Task EnsureCanAccessProjectAsync(Guid projectPublicId, CancellationToken ct = default) =>
        EnsureAsync(projectPublicId, TeamProjectRole.Viewer, requiredPermission: null, ct);

    public Task EnsureCanEditProjectAsync(Guid projectPublicId, CancellationToken ct = default) =>
        EnsureAsync(projectPublicId, TeamProjectRole.Editor, requiredPermission: null, ct);

    /// <summary>
    /// Deleting needs both the Editor team role and the projects-delete permission. The permission
    /// is checked before the project is looked up.
    /// </summary>
    public Task EnsureCanDeleteProjectAsync(Guid projectPublicId, CancellationToken ct = default) =>
        EnsureAsync(projectPublicId, TeamProjectRole.Editor, Permissions.ProjectsDelete, ct);

    private async Task EnsureAsync(
        Guid projectPublicId, TeamProjectRole minimumRole, string? requiredPermission, CancellationToken ct)
    {
        // UserId feeds the team ACL check below, so a missing id counts as unauthenticated even
        // when IsAuthenticated is true.
        if (!_authorizationContext.IsAuthenticated || _authorizationContext.UserId is null)
        {
            throw new UnauthorizedException();
        }

        if (_authorizationContext.OrganizationId is not { } organizationId)
        {
            throw new ForbiddenException(
                "An organization context is required for this operation.", "NO_ORGANIZATION_CONTEXT");
        }

        var role = await _authorizationContext.GetCurrentRoleAsync(ct)
            ?? throw new ForbiddenException("You are not a member of this organization.", "NOT_A_MEMBER");

        if (requiredPermission is not null)
        {
            // A Custom role's grants come only from its stored permissions. A null set denies,
            // because null == true is false.
            var granted = role == MemberRole.Custom
                ? (await _authorizationContext.GetCustomPermissionsAsync(ct))?.Contains(requiredPermission) == true
                : RolePermissions.HasPermission(role, requiredPermission);
            if (!granted)
            {
                throw new ForbiddenException(
                    $"You do not have the required permission: {requiredPermission}", "INSUFFICIENT_PERMISSIONS");
            }
        }

        // The project is looked up within the caller's organization. A project of another
        // organization therefore comes back null and is denied like one without access.
        var project = await _projectIdResolver.GetProjectAuthInfoAsync(projectPublicId, organizationId, ct);
        // Owner and Admin skip only the team check. A missing project still denies them.
        if (project is null ||
            (role is not (MemberRole.Owner or MemberRole.Admin) &&
             !await _teamProjectAccessChecker.HasProjectAccessByIdAsync(
                 _authorizationContext.UserId.Value, organizationId, project.Id, minimumRole, ct)))
        {
            throw new ForbiddenException(
                "You do not have the required access level for this project.", "PROJECT_ACCESS_DENIED");
        }

        // This runs after the access check, so a caller without access gets PROJECT_ACCESS_DENIED
        // rather than PROJECT_LOCKED. Only Viewer-level calls get through on a locked project.
        if (minimumRole >= TeamProjectRole.Editor && project.IsLocked)
        {
            throw new ForbiddenException(
                "This project is read-only. Upgrade your plan to resume editing.", "PROJECT_LOCKED");
        }
    }
}
