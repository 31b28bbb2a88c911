/*
 * Immutable record pairing a user and organization id with a category.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public record UnsubscribePayload(long UserId, long OrganizationId, string Category);
