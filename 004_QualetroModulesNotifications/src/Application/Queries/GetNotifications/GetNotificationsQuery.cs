/*
 * Requests a page of one user's notifications in an organization; by default it includes read
 * ones, skips none and takes twenty.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Queries.GetNotifications;

[RequireAuthenticatedUser]
public record GetNotificationsQuery(
    long UserId,
    long OrganizationId,
    bool UnreadOnly = false,
    int Skip = 0,
    int Take = 20
) : IQuery<NotificationListDto>;
