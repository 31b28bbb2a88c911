/*
 * Provides domain provisioning that performs no external work. Each method only writes an
 * informational log line tagged [STUB] with the domain and documentation id, then returns a fixed
 * outcome without checking its inputs.
 */
using Microsoft.Extensions.Logging;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Stub implementation that logs but doesn't actually provision domains.
/// </summary>
public class StubDomainProvisioningService : IDomainProvisioningService
{
    private readonly ILogger<StubDomainProvisioningService> _logger;

    public StubDomainProvisioningService(ILogger<StubDomainProvisioningService> logger)
    {
        _logger = logger;
    }

    public Task<DomainProvisioningResult> ProvisionCustomDomainAsync(string customDomain, Guid documentationPublicId, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "[STUB] Provisioning custom domain {Domain} for documentation {DocId}",
            customDomain, documentationPublicId);

        // Always reports success, with the two optional result values left null.
        return Task.FromResult(new DomainProvisioningResult(true, null, null));
    }

    public Task RemoveCustomDomainAsync(string customDomain, Guid documentationPublicId, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "[STUB] Removing custom domain {Domain} for documentation {DocId}",
            customDomain, documentationPublicId);

        // Nothing is removed; the completed task returns at once.
        return Task.CompletedTask;
    }

    public Task<DomainProvisioningStatus> CheckProvisioningStatusAsync(string customDomain, Guid documentationPublicId, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "[STUB] Checking provisioning status for {Domain} (documentation {DocId})",
            customDomain, documentationPublicId);

        // Always Active, so a caller checking status sees provisioning as finished at once.
        return Task.FromResult(DomainProvisioningStatus.Active);
    }
}
