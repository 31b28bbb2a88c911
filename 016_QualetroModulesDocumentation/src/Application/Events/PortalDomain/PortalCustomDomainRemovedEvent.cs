using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Application.Events.PortalDomain;

/// <summary>
/// Published when a portal's custom domain is taken off the documentation, e.g. because a plan
/// downgrade no longer allows it. DocumentationId is the documentation's public id and Hostname
/// the domain that was removed.
/// </summary>
public record PortalCustomDomainRemovedEvent(
    Guid DocumentationId,
    long OrganizationId,
    string Hostname,
    string Reason) : IntegrationEvent;
