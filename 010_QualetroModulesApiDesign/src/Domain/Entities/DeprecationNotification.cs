using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Records that a notification of a given type (phase change, "sunset_reminder_7d", …) was sent
/// for a deprecation plan, so it is not sent twice.
/// </summary>
public class DeprecationNotification : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long DeprecationPlanId { get; private set; }
    public string NotificationType { get; private set; } = string.Empty;
    public DateTime SentAt { get; private set; }

    private DeprecationNotification() { }

    public static DeprecationNotification Create(long deprecationPlanId, string notificationType, long organizationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(notificationType);
        return new DeprecationNotification
        {
            DeprecationPlanId = deprecationPlanId,
            NotificationType = notificationType,
            OrganizationId = organizationId,
            SentAt = DateTime.UtcNow
        };
    }
}
