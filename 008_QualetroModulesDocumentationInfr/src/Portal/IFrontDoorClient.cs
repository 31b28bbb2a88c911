/*
 * Contract over Azure Front Door custom domains: create a managed domain for a host name, attach
 * it to or detach it from a route, delete it, and read its state. Every call except create
 * addresses the domain by its resource name rather than its host name.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IFrontDoorClient
{
    Task<FrontDoorDomainResult> CreateManagedCustomDomainAsync(string resourceName, string hostName, CancellationToken ct = default);
    Task AttachToRouteAsync(string routeName, string customDomainResourceName, CancellationToken ct = default);
    Task DetachFromRouteAsync(string routeName, string customDomainResourceName, CancellationToken ct = default);
    Task DeleteCustomDomainAsync(string resourceName, CancellationToken ct = default);
    Task<FrontDoorDomainState> GetCustomDomainStateAsync(string resourceName, CancellationToken ct = default);
}
