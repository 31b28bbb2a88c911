/*
 * Holds one page's searchable data: slug, title, page type, headings and text chunks, plus
 * optional section and folder placement. Every string and list starts non-null except the last
 * three.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Search;

// ============================================================
// SEARCH INDEX DATA MODEL
// ============================================================

public class SearchIndexEntry
{
    public string Slug { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>Page-type slug for the search facet; defaults to "custom".</summary>
    public string PageType { get; set; } = "custom";
    /// <summary>
    /// Both lists start empty rather than null, so items can be added without a null check.
    /// </summary>
    public List<string> Headings { get; set; } = new();
    public List<string> ContentChunks { get; set; } = new();
    /// <summary>
    /// These three stay null unless assigned.
    /// </summary>
    public string? SectionSlug { get; set; }
    public string? SectionTitle { get; set; }
    public string? FolderTrail { get; set; }
}
