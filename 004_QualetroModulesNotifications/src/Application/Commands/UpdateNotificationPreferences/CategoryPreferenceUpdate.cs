/*
 * Immutable record pairing a category name with in-app and email switches.
 */
namespace Qualetro.Modules.Notifications.Application.Commands.UpdateNotificationPreferences;

public record CategoryPreferenceUpdate(
    string Category,
    bool InAppEnabled,
    bool EmailEnabled);
