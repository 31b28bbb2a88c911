using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.MarkNotificationAsRead;

/// <summary>
/// Marks one in-app notification as read for the calling user. Idempotent —
/// re-reading an already-read notification is a no-op.
///
/// <para><b>Member-level auth:</b> any authenticated org member can mark
/// their own in-app notifications; the handler scopes the update to
/// <paramref name="UserId"/> via the repository filter so the caller can
/// never mark someone else's notification.</para>
/// </summary>
[RequireOrgMembership]
public record MarkNotificationAsReadCommand(long UserId, Guid NotificationPublicId) : ICommand;
