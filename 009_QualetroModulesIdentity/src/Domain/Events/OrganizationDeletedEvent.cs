using Qualetro.Shared.Events;

namespace Qualetro.Modules.Identity.Domain.Events;

/// <summary>
/// Raised after an organization is deleted, naming by public id every user who was a member of it.
/// </summary>
public record OrganizationDeletedEvent(Guid OrganizationPublicId, IReadOnlyList<Guid> AffectedUserPublicIds) : DomainEvent;
