/*
 * Command carrying a user's per-category notification changes in one organization, answered with a
 * UserNotificationPreferencesDto.
 */
using System.Collections.Generic;
using Qualetro.Modules.Notifications.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Notifications.Application.Commands.UpdateNotificationPreferences;

/// <summary>
/// Gated by organization membership, not a permission; ResetCategories defaults to null, so callers
/// may omit it.
/// </summary>
[RequireOrgMembership]
public record UpdateNotificationPreferencesCommand(
    long UserId,
    long OrganizationId,
    List<CategoryPreferenceUpdate> Categories,
    List<string>? ResetCategories = null
) : ICommand<UserNotificationPreferencesDto>;
