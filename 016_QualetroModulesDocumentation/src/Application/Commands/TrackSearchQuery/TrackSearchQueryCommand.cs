using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.TrackSearchQuery
{
    /// <summary>
    /// Log a portal search query for analytics: the search term and its
    /// result count. Anonymous; rate-limited at the endpoint.
    /// </summary>
    [AllowAnonymousRequest("Anonymous portal analytics; rate-limited at the endpoint.")]
    public record TrackSearchQueryCommand(
        Guid DocumentationPublicId,
        string SearchTerm,
        int ResultCount
    ) : ICommand;
}
