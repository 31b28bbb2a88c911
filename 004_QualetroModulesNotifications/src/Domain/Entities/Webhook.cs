using System.Text.Json;
using Qualetro.Modules.Notifications.Domain.Enums;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Events;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Represents a webhook configuration for external notifications
/// </summary>
public class Webhook : AuditableEntity, ITenantEntity, ISoftDeletable
{
    /// <summary>Organization this webhook belongs to</summary>
    public long OrganizationId { get; private set; }

    /// <summary>Project this webhook is scoped to (null for org-level webhooks)</summary>
    public long? ProjectId { get; private set; }

    /// <summary>Derived scope based on whether ProjectId is set</summary>
    public WebhookScope Scope => ProjectId.HasValue ? WebhookScope.Project : WebhookScope.Organization;

    /// <summary>Human-readable name for the webhook</summary>
    public string Name { get; private set; } = null!;

    /// <summary>Optional description</summary>
    public string? Description { get; private set; }

    /// <summary>Target URL to receive webhook deliveries</summary>
    public string Url { get; private set; } = null!;

    /// <summary>HMAC-SHA256 secret for signature verification</summary>
    public string Secret { get; private set; } = null!;

    /// <summary>JSON array of event types to receive (e.g., ["test_failed", "version_published"])</summary>
    public string Events { get; private set; } = null!;

    /// <summary>Whether the webhook is enabled</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>Maximum number of retry attempts for failed deliveries</summary>
    public int MaxRetries { get; private set; }

    /// <summary>Optional provider type for knowing how to format the delivery payload (e.g., slack, discord)</summary>
    public WebhookProvider? Provider { get; private set; }

    /// <summary>Whether the webhook is soft-deleted</summary>
    public bool IsDeleted { get; private set; }

    /// <summary>When the webhook was soft-deleted</summary>
    public DateTime? DeletedAt { get; private set; }

    /// <summary>Who soft-deleted the webhook</summary>
    public long? DeletedBy { get; private set; }

    #region Constructors and factory

    /// <summary>
    /// EF Core constructor
    /// </summary>
    private Webhook() { }

    /// <summary>
    /// Create a new webhook
    /// </summary>
    public static Webhook Create(
        long organizationId,
        string name,
        string url,
        string[] events,
        long? projectId = null,
        string? description = null,
        int maxRetries = 3,
        bool isEnabled = true,
        WebhookProvider? provider = null)
    {
        // Create and Update run the same checks, so a webhook can never hold an empty name, URL or
        // event list.
        if (string.IsNullOrWhiteSpace(name))
            throw new ValidationException("Webhook name is required.", "INVALID_WEBHOOK");

        if (string.IsNullOrWhiteSpace(url))
            throw new ValidationException("Webhook URL is required.", "INVALID_WEBHOOK");

        if (events == null || events.Length == 0)
            throw new ValidationException("At least one event subscription is required.", "INVALID_WEBHOOK");

        // Each subscription must pass LifecycleEventTypes validation before it is stored.
        if (!LifecycleEventTypes.AreAllValid(events))
            throw new ValidationException("One or more event subscriptions are invalid.", "INVALID_WEBHOOK");

        return new Webhook
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            Name = name.Trim(),
            Description = description?.Trim(),
            Url = url.Trim(),
            Secret = GenerateSecret(),
            Events = JsonSerializer.Serialize(events),
            IsEnabled = isEnabled,
            MaxRetries = Math.Max(0, Math.Min(maxRetries, 10)), // 0-10 retries
            Provider = provider
        };
    }

    /// <summary>
    /// Update webhook settings
    /// </summary>
    public void Update(
        string name,
        string url,
        string[] events,
        string? description,
        int maxRetries,
        WebhookProvider? provider = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ValidationException("Webhook name is required.", "INVALID_WEBHOOK");

        if (string.IsNullOrWhiteSpace(url))
            throw new ValidationException("Webhook URL is required.", "INVALID_WEBHOOK");

        if (events == null || events.Length == 0)
            throw new ValidationException("At least one event subscription is required.", "INVALID_WEBHOOK");

        if (!LifecycleEventTypes.AreAllValid(events))
            throw new ValidationException("One or more event subscriptions are invalid.", "INVALID_WEBHOOK");

        // The validation checks above run before any field is assigned, so a failed update leaves
        // the webhook unchanged.
        Name = name.Trim();
        Url = url.Trim();
        Events = JsonSerializer.Serialize(events);
        Description = description?.Trim();
        // Uses the same 0-10 clamp as Create, so 12 is stored as 10.
        MaxRetries = Math.Max(0, Math.Min(maxRetries, 10));
        // Passing no provider clears any provider set earlier.
        Provider = provider;
    }

    /// <summary>
    /// Enable the webhook
    /// </summary>
    public void Enable() => IsEnabled = true;

    /// <summary>
    /// Disable the webhook
    /// </summary>
    public void Disable() => IsEnabled = false;

    /// <summary>
    /// Regenerate the signing secret
    /// </summary>
    public string RegenerateSecret()
    {
        // The new secret is returned once so the caller can show it; the old one no longer
        // matches.
        Secret = GenerateSecret();
        return Secret;
    }

    /// <summary>
    /// Get subscribed event types as array
    /// </summary>
    public string[] GetEvents() => JsonSerializer.Deserialize<string[]>(Events) ?? [];

    /// <summary>
    /// Check if this webhook should be triggered for a specific event type
    /// </summary>
    public bool ShouldTriggerForEvent(string eventType)
    {
        // Disabled or soft-deleted webhooks never match, whatever their subscriptions.
        if (!IsEnabled) return false;
        if (IsDeleted) return false;

        // An exact match ignores case, and a "prefix.*" entry matches any event starting with that
        // prefix, e.g. "billing.*" matches "billing.invoice_paid". The prefix is compared without
        // the dot, so "billing.*" also matches "billingx".
        return GetEvents().Any(sub =>
            string.Equals(sub, eventType, StringComparison.OrdinalIgnoreCase) ||
            (sub.EndsWith(".*") && eventType.StartsWith(sub[..^2], StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Soft-delete the webhook
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        // Soft delete only; the record stays, and ShouldTriggerForEvent treats it as inactive.
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Generate a cryptographically secure secret for HMAC signing
    /// </summary>
    private static string GenerateSecret() => SecureTokens.GenerateBase64(32);

    #endregion
}
