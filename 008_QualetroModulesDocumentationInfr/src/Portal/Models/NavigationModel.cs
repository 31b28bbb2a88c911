namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// Sidebar navigation of one documentation version: the top-level sections (folders flagged as
/// sections and spec snapshots) and the items that sit outside any section.
/// </summary>
public class NavigationModel
{
    public List<SectionModel> Sections { get; set; } = [];
    public List<NavigationItemModel> Items { get; set; } = [];

    /// <summary>True when the version's navigation is organised in sections.</summary>
    public bool HasSections => Sections.Count > 0;
}

/// <summary>
/// Mutable sidebar entry: a page, folder, spec snapshot, tag/folder group or endpoint (page or
/// anchor). Children and LegacySlugs start empty so tree walks need no null checks.
/// </summary>
public class NavigationItemModel
{
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;

    /// <summary>"page", "folder", "specSnapshot", "apiTagGroup", "apiEndpoint" or "apiEndpointAnchor".</summary>
    public string Type { get; set; } = "page";

    public string? Icon { get; set; }

    /// <summary>Lower-cased DocPageType for page items.</summary>
    public string? PageType { get; set; }

    /// <summary>Upper-cased HTTP method for endpoint items.</summary>
    public string? HttpMethod { get; set; }

    /// <summary>In-page anchor for items that point into a shared page (single-page layouts).</summary>
    public string? Anchor { get; set; }

    /// <summary>Folder path of an API folder group (x-qualetro-folders), null otherwise.</summary>
    public string? FolderPath { get; set; }

    public int? EndpointCount { get; set; }
    public string? LandingSlug { get; set; }
    public bool IsExpanded { get; set; }
    public List<NavigationItemModel> Children { get; set; } = [];

    /// <summary>Old slugs that redirect to <see cref="Slug"/>.</summary>
    public List<string> LegacySlugs { get; set; } = [];
}

/// <summary>One page in reading order (flat page list).</summary>
public class PageLinkModel
{
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
}

/// <summary>One breadcrumb above a page; an empty slug means the crumb has no page to link to.</summary>
public class BreadcrumbModel
{
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
}
