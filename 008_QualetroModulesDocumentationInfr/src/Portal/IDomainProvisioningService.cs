/*
 * Contract for the custom-domain lifecycle of one documentation site, keyed by the domain name and
 * the documentation's public id. It starts provisioning, removes the domain, and polls a
 * DomainProvisioningStatus.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IDomainProvisioningService
{
    Task<DomainProvisioningResult> ProvisionCustomDomainAsync(string customDomain, Guid documentationPublicId, CancellationToken ct = default);
    Task RemoveCustomDomainAsync(string customDomain, Guid documentationPublicId, CancellationToken ct = default);
    Task<DomainProvisioningStatus> CheckProvisioningStatusAsync(string customDomain, Guid documentationPublicId, CancellationToken ct = default);
}
