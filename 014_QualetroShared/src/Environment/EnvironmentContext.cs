/*
 * Captures host environment facts and tenancy settings once, at construction, into read-only
 * properties, so consumers read fixed values instead of querying the host or configuration again.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Qualetro.Shared.Environment;

public class EnvironmentContext : IEnvironmentContext
{
    private const string DefaultAppShellDomain = "localhost:3000";

    public EnvironmentContext(IHostEnvironment hostEnvironment, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(hostEnvironment);
        ArgumentNullException.ThrowIfNull(configuration);

        EnvironmentName = hostEnvironment.EnvironmentName;
        IsProduction = hostEnvironment.IsProduction();
        IsDevelopment = hostEnvironment.IsDevelopment();
        // Only "Production" gets no suffix; "Staging" yields "-staging", "Development" yields
        // "-dev", and any other environment name falls through to "-test".
        TenantSlugSuffix = hostEnvironment.EnvironmentName switch
        {
            "Production" => null,
            "Staging" => "-staging",
            "Development" => "-dev",
            _ => "-test"
        };
        // A missing, empty or whitespace-only value falls back to localhost:3000; otherwise
        // surrounding whitespace is trimmed.
        var configuredDomain = configuration["Qualetro:Tenancy:AppShellDomain"];
        AppShellDomain = string.IsNullOrWhiteSpace(configuredDomain)
            ? DefaultAppShellDomain
            : configuredDomain.Trim();
    }

    public string EnvironmentName { get; }

    public string? TenantSlugSuffix { get; }

    public bool IsProduction { get; }

    public bool IsDevelopment { get; }

    public string AppShellDomain { get; }
}
