/*
 * Holds organization-wide in-app and email switches per category. Create applies the same id and
 * category checks as the per-user preference. CreateDefaults builds the starting set for one
 * organization, and Update replaces both flags at once.
 */
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Organization-level notification defaults per category.
/// </summary>
public class OrgNotificationDefault : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Category { get; private set; } = null!;
    public bool InAppEnabled { get; private set; } = true;
    public bool EmailEnabled { get; private set; } = true;

    private OrgNotificationDefault() { }

    public static OrgNotificationDefault Create(
        long organizationId,
        string category,
        bool inAppEnabled = true,
        bool emailEnabled = true)
    {
        // A non-positive id throws here, so CreateDefaults fails on its first element for such an
        // id.
        if (organizationId <= 0)
            throw new ArgumentException("Organization ID must be positive.", nameof(organizationId));

        ArgumentException.ThrowIfNullOrWhiteSpace(category);

        // The category must appear exactly, with the same case, in NotificationCategory.All.
        if (!NotificationCategory.IsValid(category))
            throw new ArgumentException($"Invalid notification category: {category}", nameof(category));

        return new OrgNotificationDefault
        {
            OrganizationId = organizationId,
            Category = category,
            InAppEnabled = inAppEnabled,
            EmailEnabled = emailEnabled
        };
    }

    /// <summary>
    /// Returns eight rows, ApiDesign through Monitoring, each with in-app on. Email is on for all
    /// of them except Project and MockServer. Security, Billing and Deprecation get no row here.
    /// Each call returns a fresh set, so calling it twice for one organization yields two sets.
    /// </summary>
    public static OrgNotificationDefault[] CreateDefaults(long organizationId)
    {
        return
        [
            Create(organizationId, NotificationCategory.ApiDesign, inAppEnabled: true, emailEnabled: true),
            Create(organizationId, NotificationCategory.Testing, inAppEnabled: true, emailEnabled: true),
            Create(organizationId, NotificationCategory.Project, inAppEnabled: true, emailEnabled: false),
            Create(organizationId, NotificationCategory.MockServer, inAppEnabled: true, emailEnabled: false),
            Create(organizationId, NotificationCategory.StyleGuide, inAppEnabled: true, emailEnabled: true),
            Create(organizationId, NotificationCategory.Team, inAppEnabled: true, emailEnabled: true),
            Create(organizationId, NotificationCategory.Portal, inAppEnabled: true, emailEnabled: true),
            Create(organizationId, NotificationCategory.Monitoring, inAppEnabled: true, emailEnabled: true),
        ];
    }

    /// <summary>
    /// Overwrites both flags with no checks; callers must pass the value they want to keep.
    /// </summary>
    public void Update(bool inAppEnabled, bool emailEnabled)
    {
        InAppEnabled = inAppEnabled;
        EmailEnabled = emailEnabled;
    }
}
