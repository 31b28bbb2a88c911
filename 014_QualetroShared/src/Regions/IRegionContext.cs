namespace Qualetro.Shared.Regions;

/// <summary>
/// The region this host serves.
/// </summary>
public interface IRegionContext
{
    RegionCode CurrentRegion { get; }

    /// <summary>The base domain served by this region, or null when none is configured.</summary>
    string? RegionDomain { get; }

    bool IsUsRegion { get; }

    bool IsEuRegion { get; }
}
