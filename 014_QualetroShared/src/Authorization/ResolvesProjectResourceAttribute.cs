namespace Qualetro.Shared.Authorization;

/// <summary>
/// Declares which <see cref="ProjectScopedResource"/> kinds an <see cref="ISubResourceProjectResolver"/>
/// resolves; exactly one registered resolver may declare each kind.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ResolvesProjectResourceAttribute : Attribute
{
    public ResolvesProjectResourceAttribute(params ProjectScopedResource[] resources)
    {
        Resources = resources;
    }

    public IReadOnlyList<ProjectScopedResource> Resources { get; }
}
