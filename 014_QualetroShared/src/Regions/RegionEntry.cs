namespace Qualetro.Shared.Regions;

/// <summary>
/// One region the platform supports.
/// </summary>
public class RegionEntry
{
    /// <summary>
    /// Which region this entry describes. Duplicated on the entry so its JSON serialisation
    /// can emit it directly.
    /// </summary>
    public required RegionCode Region { get; init; }

    /// <summary>
    /// User-facing label for the region (e.g. "Europe", "United States").
    /// </summary>
    public string DisplayName { get; init; } = String.Empty;

    /// <summary>
    /// Per-region base domain.
    /// </summary>
    public string Domain { get; init; } = String.Empty;

    /// <summary>
    /// Optional public app host to prefer over <see cref="Domain"/> when
    /// navigating a browser.
    /// </summary>
    public string? AppHost { get; init; }
}
