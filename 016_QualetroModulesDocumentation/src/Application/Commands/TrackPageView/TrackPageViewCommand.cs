using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.TrackPageView
{
    /// <summary>
    /// Log a portal page view for analytics. Anonymous —
    /// portal visitors don't authenticate. Rate-limited at the endpoint.
    /// </summary>
    [AllowAnonymousRequest("Anonymous portal analytics; rate-limited at the endpoint.")]
    public record TrackPageViewCommand(
        string PageId,
        string? IpAddress
    ) : ICommand;
}
