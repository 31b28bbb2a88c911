using Qualetro.Shared.Regions;

namespace Qualetro.Modules.Billing.Domain.Services;

/// <summary>
/// Maps a region to the currency used for billing in that region.
/// </summary>
public static class RegionCurrency
{
    /// <summary>
    /// Every region other than EU bills in "usd", so a new region gets USD unless a case is added.
    /// </summary>
    public static string ForRegion(RegionCode region) => region switch
    {
        RegionCode.Eu => "eur",
        _ => "usd"
    };
}
