namespace Qualetro.Shared.Tenancy;

/// <summary>
/// Cached lookup of an organization's internal id by its workspace slug.
/// </summary>
public interface IOrganizationSlugLookupCache
{
    /// <summary>The id of the organization with <paramref name="slug"/>, or null when there is none.</summary>
    ValueTask<long?> TryGetOrgIdBySlugAsync(string slug, CancellationToken ct = default);

    /// <summary>Drops a cached slug entry so a created or deleted organization's slug resolves afresh.</summary>
    void Evict(string slug);
}
