using MediatR;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Notifications.Application.Commands.CreateNotification;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Notifications.Infrastructure.Services;

/// <summary>
/// Implementation of <see cref="IInAppDeliveryChannel"/>. Each recipient gets one in-app
/// notification through <see cref="CreateNotificationCommand"/>, with the same title and message
/// as the e-mail channel and the event's deep link; the dedup key (event type and event id) keeps
/// a repeated delivery of the same event from adding a second notice.
/// </summary>
public class InAppDeliveryChannel : IInAppDeliveryChannel
{
    private readonly ISender _sender;
    private readonly ILogger<InAppDeliveryChannel> _logger;

    public InAppDeliveryChannel(ISender sender, ILogger<InAppDeliveryChannel> logger)
    {
        _sender = sender;
        _logger = logger;
    }

    public async Task DeliverAsync(LifecycleEvent evt, long userId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(evt);
        var (title, message) = EmailDeliveryChannel.GetEmailContent(evt);

        await _sender.Send(new CreateNotificationCommand(
            UserId: userId,
            OrganizationId: evt.OrganizationId,
            Type: evt.LifecycleEventType,
            Title: title,
            Message: message,
            ActionUrl: NotificationDeepLinks.ResolvePath(evt),
            RelatedProjectId: evt.ProjectId,
            RelatedProjectName: EmailDeliveryChannel.GetProjectName(evt),
            DedupKey: $"{evt.LifecycleEventType}:{evt.EventId}"), ct);
    }

    /// <summary>
    /// A failure for one user is logged and the others still get their notice.
    /// </summary>
    public async Task DeliverToUsersAsync(LifecycleEvent evt, IReadOnlyCollection<long> userIds, CancellationToken ct = default)
    {
        foreach (var userId in userIds)
        {
            try
            {
                await DeliverAsync(evt, userId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "In-app delivery of {EventType} to user {UserId} failed",
                    evt.LifecycleEventType, userId);
            }
        }
    }
}
