using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Qualetro.Shared.Regions;

namespace Qualetro.Shared.Extensions;

/// <summary>
/// Service registration for the <see cref="RegionContext"/>.
/// </summary>
public static class RegionServiceCollectionExtensions
{
    /// <summary>
    /// Registers the region context, its validated settings, and its startup logger.
    /// </summary>
    public static IServiceCollection AddRegionContext(this IServiceCollection services)
    {
        // ValidateOnStart makes invalid settings fail at host startup rather than on first use. It
        // runs the validator registered on the next line.
        services.AddOptions<RegionSettings>()
            .BindConfiguration("Qualetro:Region")
            .ValidateOnStart();
        services.AddSingleton<IValidateOptions<RegionSettings>, RegionSettingsValidator>();
        // IRegionContext is a singleton, so it shares one instance across all requests for the
        // container's lifetime.
        services.AddSingleton<IRegionContext, RegionContext>();
        services.AddHostedService<RegionStartupLogger>();

        return services;
    }
}
