using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Domain.Events;

/// <summary>
/// Emitted when hostname routing enforcement disables a WHITE_LABEL portal
/// because the plan no longer includes the feature.
/// </summary>
public record CustomDomainSuspendedEvent : IntegrationEvent
{
    /// <summary>
    /// All four values are required, so an object initializer that omits any of them fails to
    /// compile.
    /// </summary>
    public required long OrganizationId { get; init; }
    public required long ProjectId { get; init; }
    public required Guid DocumentationPublicId { get; init; }
    public required string CustomDomain { get; init; }
}
