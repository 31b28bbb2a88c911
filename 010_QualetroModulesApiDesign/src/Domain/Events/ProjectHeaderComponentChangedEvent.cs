using Qualetro.Shared.Events;

namespace Qualetro.Modules.ApiDesign.Domain.Events;

/// <summary>
/// Integration event published whenever a header component
/// of a project changes.
/// </summary>
public record ProjectHeaderComponentChangedEvent(
    Guid ProjectPublicId,
    Guid HeaderComponentPublicId,
    string ChangeType,
    string? InitiatingConnectionId = null) : IntegrationEvent;
