namespace Qualetro.Modules.Testing.Domain.Enums;

/// <summary>Where a fixture lives.</summary>
public enum FixtureOwnerType
{
    /// <summary>
    /// Project fixtures are visible only inside one project; Organization fixtures are shared
    /// across its projects.
    /// </summary>
    Project,
    Organization
}
