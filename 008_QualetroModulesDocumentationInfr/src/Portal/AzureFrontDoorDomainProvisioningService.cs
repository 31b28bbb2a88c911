/*
 * Turns documentation custom-domain requests into Front Door operations through IFrontDoorClient,
 * addressing one route named in options. Every method derives the Front Door resource name from
 * the documentation public id, so provisioning, removal and status checks for the same id reach
 * the same resource. Provisioning creates a managed-certificate domain and then attaches it to the
 * portal route; removal detaches and then deletes; the status check maps the domain's validation
 * and deployment strings onto DomainProvisioningStatus. Each method catches any exception and
 * turns it into a result value or a log entry instead of rethrowing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// IDomainProvisioningService implementation backed by Azure Front Door Premium.
/// </summary>
public sealed class AzureFrontDoorDomainProvisioningService : IDomainProvisioningService
{
    private readonly IFrontDoorClient _client;
    private readonly string _portalRouteName;
    private readonly ILogger<AzureFrontDoorDomainProvisioningService> _logger;

    public AzureFrontDoorDomainProvisioningService(
        IFrontDoorClient client,
        IOptions<AzureFrontDoorOptions> options,
        ILogger<AzureFrontDoorDomainProvisioningService> logger)
    {
        _client = client;
        // Checked here even when Front Door is disabled, because the validator skips every check
        // in that case.
        _portalRouteName = options.Value.PortalRouteName ?? throw new InvalidOperationException("AzureFrontDoor:PortalRouteName is required.");
        _logger = logger;
    }

    public async Task<DomainProvisioningResult> ProvisionCustomDomainAsync(
        string customDomain,
        Guid documentationPublicId,
        CancellationToken ct = default)
    {
        // Gives "rb-" plus the id's 32 hex digits, with no dashes.
        var resourceName = CdnResourceNaming.BuildCustomDomainResourceName(documentationPublicId);

        try
        {
            var result = await _client.CreateManagedCustomDomainAsync(resourceName, customDomain, ct);
            // Attaching runs only after creation has been accepted. A repeated call for a domain
            // already on the route changes nothing there.
            await _client.AttachToRouteAsync(_portalRouteName, resourceName, ct);

            // An already approved domain needs no DNS challenge, so no token is surfaced for it.
            string? validationToken = string.Equals(result.DomainValidationState, "Approved", StringComparison.OrdinalIgnoreCase)
                ? null
                : result.ValidationToken;

            // The token is empty both for an approved domain and when the client's polling gave up
            // without one; either way nothing is logged.
            if (!string.IsNullOrEmpty(validationToken))
            {
                _logger.LogInformation(
                    "Custom domain {Domain} (doc {DocId}) pending DCV (state={State}); customer must add TXT _dnsauth.{Domain} = {Token}",
                    customDomain, documentationPublicId, result.DomainValidationState, customDomain, validationToken);
            }

            return new DomainProvisioningResult(
                Initiated: true,
                ErrorMessage: null,
                DcvValidationToken: validationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to provision custom domain {Domain} on Front Door", customDomain);
            // A failure in either creation or attachment ends up here, and the caller sees
            // Initiated false with the exception message.
            return new DomainProvisioningResult(
                Initiated: false,
                ErrorMessage: ex.Message,
                DcvValidationToken: null);
        }
    }

    public async Task RemoveCustomDomainAsync(
        string customDomain,
        Guid documentationPublicId,
        CancellationToken ct = default)
    {
        var resourceName = CdnResourceNaming.BuildCustomDomainResourceName(documentationPublicId);

        try
        {
            // Detaching waits for the route update to complete, so the route no longer lists the
            // domain when deletion starts.
            await _client.DetachFromRouteAsync(_portalRouteName, resourceName, ct);
            await _client.DeleteCustomDomainAsync(resourceName, ct);
        }
        catch (Exception ex)
        {
            // Log-and-continue handles already-removed resources.
            _logger.LogWarning(ex, "Failed to remove custom domain {Domain} from Front Door (may not exist)", customDomain);
        }
    }

    public async Task<DomainProvisioningStatus> CheckProvisioningStatusAsync(
        string customDomain,
        Guid documentationPublicId,
        CancellationToken ct = default)
    {
        var resourceName = CdnResourceNaming.BuildCustomDomainResourceName(documentationPublicId);

        try
        {
            var state = await _client.GetCustomDomainStateAsync(resourceName, ct);
            // Null means the client got a 404 for this resource name.
            if (state is null) return DomainProvisioningStatus.NotFound;

            // Both conditions are needed, so an approved domain whose deployment has not yet
            // succeeded falls through to Provisioning.
            if (string.Equals(state.DomainValidationState, "Approved", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(state.DeploymentStatus, "Succeeded", StringComparison.OrdinalIgnoreCase))
                return DomainProvisioningStatus.Active;

            // Only these three validation states count as failures. Any other state, including the
            // client's "Unknown" for a missing value, reads as still provisioning.
            if (string.Equals(state.DomainValidationState, "Rejected", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state.DomainValidationState, "TimedOut", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state.DomainValidationState, "InternalError", StringComparison.OrdinalIgnoreCase))
                return DomainProvisioningStatus.Failed;

            return DomainProvisioningStatus.Provisioning;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check provisioning status for {Domain}", customDomain);
            // An error is reported as NotFound, the same as a missing resource.
            return DomainProvisioningStatus.NotFound;
        }
    }
}
