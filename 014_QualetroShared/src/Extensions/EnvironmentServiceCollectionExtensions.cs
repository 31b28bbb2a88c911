using Microsoft.Extensions.DependencyInjection;
using Qualetro.Shared.Environment;

namespace Qualetro.Shared.Extensions;

/// <summary>
/// Extension methods for registering environment services.
/// </summary>
public static class EnvironmentServiceCollectionExtensions
{
    /// <summary>
    /// Registers the environment context (<see cref="IEnvironmentContext"/>) as a singleton.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddEnvironmentContext(this IServiceCollection services)
    {
        // As a singleton, one instance is shared for the lifetime of the container.
        services.AddSingleton<IEnvironmentContext, EnvironmentContext>();

        return services;
    }
}
