/*
 * Integration event naming the organization and user whose membership became active.
 */
namespace Qualetro.Shared.Events;

public record OrganizationMemberActivatedEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    public required long UserId { get; init; }
}
