/*
 * Contract that turns rendered pages and their navigation into one search index string.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Search;

public interface ISearchIndexGenerator
{
    string GenerateSearchIndex(List<Models.RenderedPage> pages, Models.NavigationModel navigation);
}
