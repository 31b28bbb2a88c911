namespace Qualetro.Shared.Authorization;

/// <summary>
/// Attribute for requiring project-specific access on commands/queries.
/// Use this on requests that operate on a specific project.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequireProjectAccessAttribute : Attribute
{
    /// <summary>
    /// The lowest TeamProjectRole the caller must hold on the project; Viewer when not given.
    /// </summary>
    public TeamProjectRole MinimumRole { get; }

    public RequireProjectAccessAttribute(TeamProjectRole minimumRole = TeamProjectRole.Viewer)
    {
        MinimumRole = minimumRole;
    }
}
