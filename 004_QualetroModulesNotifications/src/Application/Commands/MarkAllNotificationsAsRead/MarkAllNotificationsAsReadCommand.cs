using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.MarkAllNotificationsAsRead;

/// <summary>
/// Bulk-marks every unread in-app notification for <paramref name="UserId"/>
/// in <paramref name="OrganizationId"/>. No-op if there are none.
///
/// <para><b>Member-level auth:</b> marking your own notifications
/// read is a self-service action (same rationale as the per-item command).
/// The repository filter scopes the bulk update to the caller.</para>
/// </summary>
[RequireOrgMembership]
public record MarkAllNotificationsAsReadCommand(long UserId, long OrganizationId) : ICommand;
