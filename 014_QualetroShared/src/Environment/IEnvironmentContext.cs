namespace Qualetro.Shared.Environment;

/// <summary>
/// The hosting environment as the application needs it.
/// </summary>
public interface IEnvironmentContext
{
    string EnvironmentName { get; }

    /// <summary>Suffix appended to tenant slugs outside Production (e.g. "-dev"); null in Production.</summary>
    string? TenantSlugSuffix { get; }

    bool IsProduction { get; }

    bool IsDevelopment { get; }

    /// <summary>Host (and port) of the app shell, e.g. "localhost:3000".</summary>
    string AppShellDomain { get; }
}
