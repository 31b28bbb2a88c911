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

/// <summary>
/// A webhook without its signing secret. Scope is "organization" or "project"; ProjectId is the
/// project's public id for project webhooks.
/// </summary>
public record WebhookDto(
    Guid Id,
    string Name,
    string? Description,
    string Url,
    string[] Events,
    bool IsEnabled,
    int MaxRetries,
    string Scope,
    Guid? ProjectId,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    WebhookProvider? Provider);

/// <summary>
/// Same shape as WebhookDto plus the signing secret; returned only on create and on secret
/// regeneration.
/// </summary>
public record WebhookDetailDto(
    Guid Id,
    string Name,
    string? Description,
    string Url,
    string Secret,
    string[] Events,
    bool IsEnabled,
    int MaxRetries,
    string Scope,
    Guid? ProjectId,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    WebhookProvider? Provider);

/// <summary>
/// TotalCount counts every matching webhook, so it can exceed Items.Count.
/// </summary>
public record WebhookListDto(
    IReadOnlyList<WebhookDto> Items,
    int TotalCount);
