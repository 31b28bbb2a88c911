namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// Mutable sidebar section; Items holds its navigation entries, and string members default to empty
/// rather than null.
/// </summary>
public class SectionModel
{
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;

    /// <summary>"folder" for sub-folder sections, "flat" for root-level nav_ files.</summary>
    public string Type { get; set; } = "folder";

    /// <summary>Emoji icon from _meta.json, or null.</summary>
    public string? Icon { get; set; }

    /// <summary>True if this section's folder has "default": true in _meta.json.</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Starts empty so sections without pages still serialize an empty list.
    /// </summary>
    public List<NavigationItemModel> Items { get; set; } = [];
    public string LandingSlug { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
