namespace Qualetro.Shared.Authorization;

/// <summary>
/// Imperative project checks for handlers, for the current caller. Each method returns when the
/// caller may act and throws (<see cref="Exceptions.UnauthorizedException"/> /
/// <see cref="Exceptions.ForbiddenException"/>) otherwise.
/// </summary>
public interface IResourceAuthorizationService
{
    /// <summary>Read access: at least <see cref="TeamProjectRole.Viewer"/> on the project.</summary>
    Task EnsureCanAccessProjectAsync(Guid projectPublicId, CancellationToken ct = default);

    /// <summary>Write access: at least <see cref="TeamProjectRole.Editor"/>, and the project is not locked.</summary>
    Task EnsureCanEditProjectAsync(Guid projectPublicId, CancellationToken ct = default);

    /// <summary>Delete: the <see cref="Permissions.ProjectsDelete"/> permission on top of write access.</summary>
    Task EnsureCanDeleteProjectAsync(Guid projectPublicId, CancellationToken ct = default);
}
