using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>Aggregated daily search metrics per documentation search term.</summary>
public class PortalSearchQuery : Entity, ITenantEntity
{
    /// <inheritdoc />
    public long OrganizationId { get; private set; }

    /// <summary>Parent documentation.</summary>
    public long DocumentationId { get; private set; }

    /// <summary>The search query term.</summary>
    public string SearchTerm { get; private set; } = null!;

    /// <summary>Number of search results returned for this query.</summary>
    public int ResultCount { get; private set; }

    /// <summary>Date the query occurred.</summary>
    public DateOnly SearchDate { get; private set; }

    /// <summary>Number of times this term was searched on this date.</summary>
    public int SearchCount { get; private set; }

    /// <summary>Navigation back to the parent documentation.</summary>
    public Documentation Documentation { get; private set; } = null!;

    /// <summary>
    /// One row per documentation, search term and date, and repeated searches bump SearchCount
    /// instead of adding rows.
    /// </summary>
    private PortalSearchQuery() { } // EF Core

    /// <summary>Creates a new aggregated query record.</summary>
    public static PortalSearchQuery Create(long documentationId, string searchTerm, int resultCount,
        DateOnly searchDate, long organizationId)
    {
        // The count starts at 1 because creating the row records the first search. The term is
        // stored exactly as passed, with no trimming or case folding.
        return new PortalSearchQuery
        {
            OrganizationId = organizationId,
            DocumentationId = documentationId,
            SearchTerm = searchTerm,
            ResultCount = resultCount,
            SearchDate = searchDate,
            SearchCount = 1
        };
    }

    /// <summary>Increments the search count for an existing date bucket.</summary>
    public void IncrementCount()
    {
        // ResultCount keeps the value from the first search of the day and is not updated by later
        // searches.
        SearchCount++;
    }
}
