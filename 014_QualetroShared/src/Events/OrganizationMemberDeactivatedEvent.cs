/*
 * Integration event naming the organization and user whose membership was deactivated.
 */
namespace Qualetro.Shared.Events;

public record OrganizationMemberDeactivatedEvent : IntegrationEvent
{
    public required long OrganizationId { get; init; }
    public required long UserId { get; init; }
}
