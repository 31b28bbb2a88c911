using Microsoft.Extensions.Options;

namespace Qualetro.Shared.Regions;

public class RegionContext : IRegionContext
{
    private readonly RegionSettings _settings;

    /// <summary>
    /// Resolves the running host's region from <see cref="RegionSettings.Current"/>. A missing
    /// value is a startup error (enforced upstream by <see cref="RegionSettingsValidator"/>);
    /// the throw here is a defensive guard against wiring that bypasses the validator.
    /// </summary>
    public RegionContext(IOptions<RegionSettings> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings.Value;

        // Throwing from the constructor makes the failure surface at the first resolution of this
        // service.
        if (!_settings.Current.HasValue)
        {
            throw new InvalidOperationException(
                "RegionContext resolved with no Qualetro:Region:Current configured. " +
                "RegionSettingsValidator should have failed startup.");
        }
    }

    /// <summary>
    /// The null-forgiving access is sound because the constructor has already rejected a null
    /// Current.
    /// </summary>
    public RegionCode CurrentRegion => _settings.Current!.Value;

    /// <summary>
    /// Domain is read from the settings and can be null even when AvailableRegions has a domain for
    /// this region.
    /// </summary>
    public string? RegionDomain => _settings.Domain;

    public bool IsUsRegion => CurrentRegion == RegionCode.Us;

    public bool IsEuRegion => CurrentRegion == RegionCode.Eu;
}
