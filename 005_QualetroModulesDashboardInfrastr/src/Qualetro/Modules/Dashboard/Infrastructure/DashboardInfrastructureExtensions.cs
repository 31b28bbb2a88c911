using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Dashboard;

namespace Qualetro.Modules.Dashboard.Infrastructure;

public static class DashboardInfrastructureExtensions
{
    /// <summary>
    /// Resolves to the assembly holding this class, so handler scanning covers the Infrastructure
    /// project rather than the calling module.
    /// </summary>
    public static Assembly HandlersAssembly => typeof(DashboardInfrastructureExtensions).Assembly;

    /// <summary>
    /// Returns the same collection so registration calls can be chained.
    /// </summary>
    public static IServiceCollection AddDashboardInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The dashboard has no DbContext of its own: its handlers read the other modules'
        // DbContexts and module interfaces, which their Add…Infrastructure methods register.
        // GlobalSearchQueryHandler caches results in IMemoryCache.
        services.AddMemoryCache();
        return services;
    }
}
