/*
 * Contract for building a documentation version's navigation, optionally from API specs that are
 * already loaded, and for flattening it into a page list. ApiReferenceIndexes exposes index models
 * keyed by a long id and is held as state on the builder itself.
 */
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface INavigationBuilder
{
    Task<NavigationModel> BuildNavigationAsync(
        long docVersionId,
        IReadOnlyCollection<ApiSpecSnapshot>? preloadedSpecs = null,
        CancellationToken ct = default);

    List<PageLinkModel> BuildFlatPageList(NavigationModel navigation);

    IReadOnlyDictionary<long, ApiReferenceIndexModel> ApiReferenceIndexes { get; }
}
