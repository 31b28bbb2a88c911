using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.JoinWaitlist;

/// <summary>
/// Marketing waitlist signup. Stores a pending entry and emails a
/// double-opt-in confirmation link built from <paramref name="ConfirmUrlBase"/>.
///
/// <para><b>Anonymous-allowed:</b> this is the one public, anonymous write in
/// the product — there is no user account yet. It is protected from abuse by
/// the rate-limit + CAPTCHA pipeline behaviors instead, plus honeypot +
/// already-on-list handling inside the handler.</para>
/// </summary>
[AllowAnonymousRequest("Marketing waitlist signup: the email is verified via a double-opt-in confirmation link.")]
public record JoinWaitlistCommand(
    string Email,
    string? Company,
    string? SignupIp,
    string ConfirmUrlBase
) : ICommand<JoinWaitlistResponse>;
