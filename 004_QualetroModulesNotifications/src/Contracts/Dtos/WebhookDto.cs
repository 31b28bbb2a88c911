using Qualetro.Modules.Notifications.Domain.Enums;

namespace Qualetro.Modules.Notifications.Contracts.Dtos;

public record CreateWebhookDto(
    string Name,
    string Description,
    string Url,
    string[] Events,
    int MaxRetries = 3,
    bool IsEnabled = true,
    WebhookProvider? Provider = null);

/// <summary>
/// Unlike CreateWebhookDto, MaxRetries has no default here, so callers must always supply it.
/// </summary>
public record UpdateWebhookDto(
    string Name,
    string Description,
    string Url,
    string[] Events,
    int MaxRetries,
    WebhookProvider? Provider = null);

/// <summary>
/// Status is carried as a string rather than an enum; HttpStatusCode and LastAttemptAt stay null
/// until an attempt has been made, and DeliveredAt stays null until delivery succeeds.
/// </summary>
public record WebhookDeliveryDto(
    Guid Id,
    Guid WebhookId,
    string EventType,
    string Status,
    int Attempts,
    int? HttpStatusCode,
    string? ErrorMessage,
    Guid? RelatedEntityId,
    string? RelatedEntityType,
    DateTime? LastAttemptAt,
    DateTime? DeliveredAt,
    DateTime CreatedAt);

/// <summary>
/// TotalCount counts every matching delivery, so it can exceed Items.Count when only one page is
/// returned.
/// </summary>
public record WebhookDeliveryListDto(
    IReadOnlyList<WebhookDeliveryDto> Items,
    int TotalCount);
