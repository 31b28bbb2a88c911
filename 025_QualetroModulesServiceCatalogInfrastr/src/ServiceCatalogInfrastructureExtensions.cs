using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Services;
using Qualetro.Shared.Data;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure;

/// <summary>
/// Registers the service catalog's persistence, its cross-module facade and the services its
/// handlers use. MediatR handlers are registered by the host's assembly scan.
/// </summary>
public static class ServiceCatalogInfrastructureExtensions
{
    /// <summary>Assembly containing this module's MediatR handlers.</summary>
    public static Assembly HandlersAssembly => typeof(ServiceCatalogInfrastructureExtensions).Assembly;

    /// <summary>
    /// Call once per host. Needs from the host: IApiDesignModule, IProjectsModule, IIdentityModule,
    /// ITestingModule and IMockServerModule.
    /// </summary>
    public static IServiceCollection AddServiceCatalogInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString("DefaultConnection");
        services.AddModuleDbContext<ServiceCatalogDbContext>(connectionString!, ServiceCatalogDbContext.SchemaName);

        services.AddScoped<ServiceCatalogModule>();
        services.AddScoped<IServiceCatalogModule>(sp => sp.GetRequiredService<ServiceCatalogModule>());
        services.AddScoped<ScorecardService>();
        services.AddScoped<HealthAnalysisService>();
        services.AddScoped<DependencyDiscoveryService>();
        return services;
    }
}
