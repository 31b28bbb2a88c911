namespace Qualetro.Modules.Notifications.Application.Commands.JoinWaitlist;

/// <summary>
/// Always returned for a syntactically valid submission, regardless of whether
/// a new entry was created, the address was already on the list, or the
/// honeypot tripped. <c>Accepted=true</c> just means "we treated it as a
/// signup attempt" — it never confirms list membership.
/// </summary>
public record JoinWaitlistResponse(bool Accepted);
