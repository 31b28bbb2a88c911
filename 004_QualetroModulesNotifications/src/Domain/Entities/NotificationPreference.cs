/*
 * Records whether one user wants in-app and email delivery for one category inside an
 * organization. Create checks the ids and checks that the category is one of
 * NotificationCategory.All. Update then replaces both flags together.
 */
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Per-user, per-category notification delivery preferences.
/// </summary>
public class NotificationPreference : AuditableEntity, ITenantEntity
{
    public long UserId { get; private set; }
    public long OrganizationId { get; private set; }
    public string Category { get; private set; } = null!;
    /// <summary>
    /// These true defaults only show through the initializers, because Create always sets both
    /// flags.
    /// </summary>
    public bool InAppEnabled { get; private set; } = true;
    public bool EmailEnabled { get; private set; } = true;

    private NotificationPreference() { }

    public static NotificationPreference Create(
        long userId,
        long organizationId,
        string category,
        bool inAppEnabled = true,
        bool emailEnabled = true)
    {
        // Both ids must be positive; 0 or any negative value throws before the category is
        // checked.
        if (userId <= 0)
            throw new ArgumentException("User ID must be positive.", nameof(userId));
        if (organizationId <= 0)
            throw new ArgumentException("Organization ID must be positive.", nameof(organizationId));

        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        // The match is exact and case-sensitive: "testing" passes and "Testing" throws.
        if (!NotificationCategory.IsValid(category))
            throw new ArgumentException($"Invalid notification category: {category}", nameof(category));

        return new NotificationPreference
        {
            UserId = userId,
            OrganizationId = organizationId,
            Category = category,
            InAppEnabled = inAppEnabled,
            EmailEnabled = emailEnabled
        };
    }

    /// <summary>
    /// There is no partial update and no further validation, so callers must pass both current
    /// values.
    /// </summary>
    public void Update(bool inAppEnabled, bool emailEnabled)
    {
        InAppEnabled = inAppEnabled;
        EmailEnabled = emailEnabled;
    }
}
