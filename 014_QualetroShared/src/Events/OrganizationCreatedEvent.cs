/*
 * Integration event for a new organization; the slug is optional and defaults to an empty string.
 */
namespace Qualetro.Shared.Events;

public record OrganizationCreatedEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    public required string OrganizationName { get; init; }
    public string OrganizationSlug { get; init; } = string.Empty;
    public required long CreatorUserId { get; init; }
}
