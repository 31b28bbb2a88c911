/*
 * Requests one user's notification preferences within an organization, returning a
 * UserNotificationPreferencesDto; marked as requiring organization membership.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Notifications.Contracts.Dtos;

namespace Qualetro.Modules.Notifications.Application.Queries.GetNotificationPreferences;

[RequireOrgMembership]
public record GetNotificationPreferencesQuery(
    long UserId,
    long OrganizationId
) : IQuery<UserNotificationPreferencesDto>;
