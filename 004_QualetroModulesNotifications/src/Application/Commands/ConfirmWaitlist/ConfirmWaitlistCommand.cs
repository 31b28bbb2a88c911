using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.ConfirmWaitlist;

/// <summary>
/// Waitlist confirmation: token-authenticated. The token is a short-lived signed value minted at
/// <c>JoinWaitlist</c> and emailed to the prospect; possession of the token is the authorisation
/// to transition the row from <c>Pending → Active</c>. No session required (the prospect won't
/// have an account yet at this point in the funnel).
/// </summary>
[AllowAnonymousRequest("Waitlist confirmation: access gated by the signed confirmation token.")]
public record ConfirmWaitlistCommand(string Token) : ICommand<ConfirmWaitlistResponse>;

/// <summary>
/// Confirmed is the only outcome reported back; the record carries no other detail about the
/// waitlist row, so an anonymous caller learns nothing beyond this flag.
/// </summary>
public record ConfirmWaitlistResponse(bool Confirmed);
