using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Security.Application.Services;
using Qualetro.Modules.Security.Contracts;
using Qualetro.Modules.Security.Domain.Scanning;
using Qualetro.Modules.Security.Domain.Services;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Jobs;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Modules.Security.Infrastructure.Services.Scanners;
using Qualetro.Shared.Data;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Security.Infrastructure;

/// <summary>
/// Registers the security module's persistence, its cross-module facade, the scanning services
/// and the scan-run job. MediatR handlers are registered by the host's assembly scan.
/// </summary>
public static class SecurityInfrastructureExtensions
{
    /// <summary>Assembly containing this module's MediatR handlers.</summary>
    public static Assembly HandlersAssembly => typeof(SecurityInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Needs from the host: ProjectsDbContext, ApiDesignDbContext,
    /// ITestingModule, IIdentityModule, Hangfire (IBackgroundJobClient, IRecurringJobManager) and
    /// MediatR.
    /// </summary>
    public static IServiceCollection AddSecurityInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<SecurityDbContext>(connectionString!, SecurityDbContext.SchemaName);

        services.AddScoped<ISecurityModule, SecurityModule>();
        services.AddScoped<SecurityScoreService>();
        services.AddScoped<ISecurityScoreService>(sp => sp.GetRequiredService<SecurityScoreService>());
        services.AddSingleton<IGuidanceLibrary, GuidanceLibrary>();
        services.AddScoped<FindingDtoMapper>();

        // Scanning: the scanners, the personas' credentials and the guarded transport.
        services.AddScoped<ISecurityScanner, BrokenAuthenticationScanner>();
        services.AddScoped<IPersonaResolver, PersonaResolver>();
        services.AddTransient<IHttpScanClient, HttpScanClient>();
        services.AddHttpClient(HttpScanClient.ClientName, client => client.Timeout = TimeSpan.FromSeconds(30))
            .AddSsrfProtection();

        // Background work: scan runs queued by EnqueueScanRunCommand and scheduled profiles.
        services.AddScoped<ScanRunJob>();

        return services;
    }
}
