namespace Qualetro.Modules.Security.Domain;

/// <summary>
/// Hard caps on scan scope: at most 500 tracked endpoints per scan, at most 10
/// personas per project, at most 50 scan profiles per project and at most
/// 10000 findings per project.
/// </summary>
public static class SecurityLimits
{
    /// <summary>Maximum tracked endpoints per scan.</summary>
    public const int MaxEndpointsPerScan = 500;

    /// <summary>Maximum distinct authentication personas a project may define.</summary>
    public const int MaxPersonasPerProject = 10;

    /// <summary>Maximum scan profiles a project may define.</summary>
    public const int MaxProfilesPerProject = 50;

    /// <summary>Maximum findings persisted per project.</summary>
    public const int MaxFindingsPerProject = 10000;
}
