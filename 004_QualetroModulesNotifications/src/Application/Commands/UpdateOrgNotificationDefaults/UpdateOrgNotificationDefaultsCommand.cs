/*
 * Describes a request to set an organization's default per-category notification switches, reusing
 * the user preference record, and expects an OrgNotificationDefaultsDto back.
 */
using Qualetro.Modules.Notifications.Application.Commands.UpdateNotificationPreferences;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.UpdateOrgNotificationDefaults;

[RequirePermission("org:manage-settings")]
public record UpdateOrgNotificationDefaultsCommand(
    long OrganizationId,
    List<CategoryPreferenceUpdate> Categories
) : ICommand<OrgNotificationDefaultsDto>;
