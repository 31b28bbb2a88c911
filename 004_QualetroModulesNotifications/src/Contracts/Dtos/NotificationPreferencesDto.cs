namespace Qualetro.Modules.Notifications.Contracts.Dtos;

/// <summary>
/// Resolved settings of one category. IsCustomized is true only when the user holds an own
/// setting for the category (never for organization defaults).
/// </summary>
public record CategoryPreferenceDto(
    string Category,
    bool InAppEnabled,
    bool EmailEnabled,
    bool IsCustomized);

/// <summary>
/// A user's settings for every category, in NotificationCategory.All order.
/// </summary>
public record UserNotificationPreferencesDto(IReadOnlyList<CategoryPreferenceDto> Categories);

/// <summary>
/// The organization defaults for every category, in NotificationCategory.All order.
/// </summary>
public record OrgNotificationDefaultsDto(IReadOnlyList<CategoryPreferenceDto> Categories);
