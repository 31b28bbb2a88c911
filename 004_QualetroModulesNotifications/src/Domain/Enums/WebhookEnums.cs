/*
 * Enums for webhook provider, organization or project scope, and delivery status.
 */
namespace Qualetro.Modules.Notifications.Domain.Enums;

public enum WebhookProvider
{
    Slack,
    Teams
}

public enum WebhookScope
{
    Organization,
    Project
}

public enum WebhookDeliveryStatus
{
    Pending,
    Delivered,
    Failed,
    Retrying
}
