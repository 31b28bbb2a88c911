using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SubmitPageFeedback
{
    /// <summary>
    /// Portal page feedback. Anonymous —
    /// portal visitors don't authenticate. Rate-limited at the endpoint.
    /// </summary>
    [AllowAnonymousRequest("Anonymous portal feedback; rate-limited at the endpoint.")]
    public record SubmitPageFeedbackCommand(
        string PageId,
        bool IsPositive,
        string? Comment,
        string? IpAddress
    ) : ICommand;
}
