using Qualetro.Shared.Events;

namespace Qualetro.Modules.Identity.Domain.Events;

/// <summary>
/// Raised after a user is removed from an organization, so the user's open sessions for that
/// organization can be told; both are named by public id.
/// </summary>
public record OrganizationMembershipRevokedEvent(Guid UserPublicId, Guid OrganizationPublicId) : DomainEvent;
