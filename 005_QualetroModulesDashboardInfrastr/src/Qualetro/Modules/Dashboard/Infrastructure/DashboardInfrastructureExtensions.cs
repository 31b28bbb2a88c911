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
        // Dashboard module has no infrastructure services to register.
        return services;
    }
}
