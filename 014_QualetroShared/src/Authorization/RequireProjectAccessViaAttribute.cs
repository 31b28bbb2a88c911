namespace Qualetro.Shared.Authorization;

/// <summary>
/// Requires project access for a request that names a sub-resource instead of the project: the
/// request property <see cref="IdPropertyName"/> holds the sub-resource's public id, whose project
/// is resolved by the <see cref="ISubResourceProjectResolver"/> declared for <see cref="Resource"/>.
/// Cannot be combined with <see cref="RequireProjectAccessAttribute"/> or <see cref="IProjectScoped"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequireProjectAccessViaAttribute : Attribute
{
    public RequireProjectAccessViaAttribute(ProjectScopedResource resource, string idProperty, TeamProjectRole minimumRole = TeamProjectRole.Viewer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idProperty);
        Resource = resource;
        IdPropertyName = idProperty;
        MinimumRole = minimumRole;
    }

    public ProjectScopedResource Resource { get; }

    /// <summary>Name of the request property (a <see cref="Guid"/>) carrying the sub-resource id.</summary>
    public string IdPropertyName { get; }

    /// <summary>The lowest TeamProjectRole the caller must hold on the resolved project; Viewer when not given.</summary>
    public TeamProjectRole MinimumRole { get; }
}
