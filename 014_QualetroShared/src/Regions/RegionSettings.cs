namespace Qualetro.Shared.Regions;

public class RegionSettings
{
    /// <summary>
    /// The colon-separated section maps to environment variables with double underscores, as in
    /// Qualetro__Region__Current.
    /// </summary>
    public const string SectionName = "Qualetro:Region";

    /// <summary>
    /// Which region this host serves. Required. Deliberately nullable so missing or
    /// empty configuration becomes a clean startup error via
    /// <see cref="RegionSettingsValidator"/>, rather than silently defaulting.
    ///
    /// Set via configuration, e.g. the environment variable
    /// <c>Qualetro__Region__Current={Us|Eu}</c>.
    /// </summary>
    public RegionCode? Current { get; init; }

    /// <summary>
    /// Must contain at least one entry whose <see cref="RegionEntry.Region"/> equals
    /// <see cref="Current"/>; <see cref="RegionSettingsValidator"/> enforces this.
    /// </summary>
    public IReadOnlyList<RegionEntry> AvailableRegions { get; init; } = [];

    /// <summary>
    /// The base domain served by <see cref="Current"/>, or <c>null</c> when none is
    /// configured.
    /// </summary>
    public string? Domain { get; init; }
}
