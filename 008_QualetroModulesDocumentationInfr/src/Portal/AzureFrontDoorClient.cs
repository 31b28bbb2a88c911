using System.Collections.Concurrent;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Cdn;
using Azure.ResourceManager.Cdn.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// <see cref="IFrontDoorClient"/> backed by the Azure Resource Manager SDK. Route associations are
/// read-modify-write on <c>FrontDoorRoute.CustomDomains</c>; ARM has no per-association ETag, so
/// concurrent edits to the same route serialize through a per-route gate.
/// </summary>
public sealed class AzureFrontDoorClient : IFrontDoorClient
{
    // In-process gate protects same-instance callers; Redis protects multi-replica callers. The
    // gate is always acquired first (outer). Lock TTL covers a worst-case ARM PUT comfortably.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RouteGates = new();
    /// <summary>
    /// Held for at most 30 seconds in Redis, so a holder that dies mid-edit frees the route without
    /// any release call.
    /// </summary>
    private const int RouteLockTtlSeconds = 30;
    /// <summary>
    /// Wait for the Redis lock is capped at 15 seconds; after that the edit goes ahead under the
    /// in-process gate alone.
    /// </summary>
    private const int RouteLockAcquireTimeoutSeconds = 15;

    private readonly string _subscriptionId;
    private readonly string _resourceGroupName;
    private readonly string _profileName;
    private readonly string _endpointName;
    // May be null. The client still works without it — each replica then falls back to its own
    // in-process gate.
    private readonly IConnectionMultiplexer? _redis;
    private readonly ILogger<AzureFrontDoorClient> _logger;

    public AzureFrontDoorClient(
        IOptions<AzureFrontDoorOptions> options,
        IConnectionMultiplexer? redis,
        ILogger<AzureFrontDoorClient> logger)
    {
        var o = options.Value;
        // These checks only reject null, so an empty or blank value gets through here and fails
        // later at the ARM call.
        _subscriptionId = o.SubscriptionId ?? throw new InvalidOperationException("AzureFrontDoor:SubscriptionId is required.");
        _resourceGroupName = o.ResourceGroupName ?? throw new InvalidOperationException("AzureFrontDoor:ResourceGroupName is required.");
        _profileName = o.ProfileName ?? throw new InvalidOperationException("AzureFrontDoor:ProfileName is required.");
        _endpointName = o.EndpointName ?? throw new InvalidOperationException("AzureFrontDoor:EndpointName is required.");
        _redis = redis;
        _logger = logger;
    }

    // The ArmClient is built per call so credential lookup happens at call time.
    private ProfileResource GetProfile(ArmClient client)
        => client.GetProfileResource(ProfileResource.CreateResourceIdentifier(_subscriptionId, _resourceGroupName, _profileName));

    private FrontDoorEndpointResource GetEndpoint(ArmClient client)
        => client.GetFrontDoorEndpointResource(FrontDoorEndpointResource.CreateResourceIdentifier(_subscriptionId, _resourceGroupName, _profileName, _endpointName));

    private ResourceIdentifier CustomDomainId(string resourceName)
        => FrontDoorCustomDomainResource.CreateResourceIdentifier(_subscriptionId, _resourceGroupName, _profileName, resourceName);

    /// <summary>
    /// Creates the managed-certificate domain and polls for its DCV token; a null token in the
    /// result is normal, not an error.
    /// </summary>
    public async Task<FrontDoorDomainResult> CreateManagedCustomDomainAsync(
        string resourceName,
        string hostName,
        CancellationToken ct = default)
    {
        // AAD-auth via DefaultAzureCredential.
        var arm = new ArmClient(new DefaultAzureCredential());
        var domains = GetProfile(arm).GetFrontDoorCustomDomains();

        var data = new FrontDoorCustomDomainData
        {
            HostName = hostName,
            TlsSettings = new FrontDoorCustomDomainHttpsContent(FrontDoorCertificateType.ManagedCertificate)
            {
                MinimumTlsVersion = FrontDoorMinimumTlsVersion.Tls1_2,
            },
        };

        // Returns when ARM accepts the resource — well before DCV. This call doesn't block on
        // DCV approval.
        await domains.CreateOrUpdateAsync(Azure.WaitUntil.Started, resourceName, data, ct);

        // The custom domain only exposes ValidationProperties.ValidationToken once ARM has
        // kicked off DCV provisioning, which is async — retry briefly so the portal can show
        // the customer the TXT record value to publish.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // Six attempts 1.5 seconds apart give roughly nine seconds for the token to show up
            // before giving up.
            try
            {
                var fetched = await domains.GetAsync(resourceName, ct);
                var token = fetched.Value.Data.ValidationProperties?.ValidationToken;
                if (!string.IsNullOrEmpty(token))
                {
                    // A missing validation state is reported as "Submitting", the same value
                    // returned when polling runs out.
                    var state = fetched.Value.Data.DomainValidationState?.ToString() ?? "Submitting";
                    return new FrontDoorDomainResult(ValidationToken: token, DomainValidationState: state);
                }
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Brief eventual-consistency window; retry below.
            }

            // The delay also runs after a 404, so a resource that is not yet readable gets the
            // same backoff.
            await Task.Delay(TimeSpan.FromMilliseconds(1500), ct);
        }

        // A missing token here is not treated as a hard failure.
        _logger.LogWarning("Custom domain {Resource} created but no validation token within the poll window", resourceName);
        return new FrontDoorDomainResult(ValidationToken: null, DomainValidationState: "Submitting");
    }

    public async Task AttachToRouteAsync(string routeName, string customDomainResourceName, CancellationToken ct = default)
        => await MutateRouteDomainsAsync(routeName, customDomainResourceName, attach: true, waitMode: Azure.WaitUntil.Started, ct);

    public async Task DetachFromRouteAsync(string routeName, string customDomainResourceName, CancellationToken ct = default)
        => await MutateRouteDomainsAsync(routeName, customDomainResourceName, attach: false, waitMode: Azure.WaitUntil.Completed, ct);

    /// <summary>
    /// Read-modify-write of the route's domain list under the route lock; a second attach or a
    /// detach of an absent domain returns without a PUT.
    /// </summary>
    private async Task MutateRouteDomainsAsync(
        string routeName,
        string customDomainResourceName,
        bool attach,
        Azure.WaitUntil waitMode,
        CancellationToken ct)
    {
        // The lock must be held from the GET through the PUT, or two callers could each write a
        // list that lacks the other's change.
        await using var _ = await AcquireRouteLockAsync(routeName, ct);

        var arm = new ArmClient(new DefaultAzureCredential());
        var routes = GetEndpoint(arm).GetFrontDoorRoutes();
        var routeResponse = await routes.GetAsync(routeName, ct);
        var data = routeResponse.Value.Data;

        var targetId = CustomDomainId(customDomainResourceName);
        // Matching by resource id, so one domain resource is never listed twice on the route.
        var existing = data.CustomDomains.FirstOrDefault(d => d.Id == targetId);
        if (attach)
        {
            if (existing is not null)
            {
                return;
            }
            data.CustomDomains.Add(new FrontDoorActivatedResourceInfo { Id = targetId });
        }
        else
        {
            if (existing is null)
            {
                return;
            }
            data.CustomDomains.Remove(existing);
        }

        // Attach returns once ARM accepts the PUT, but detach waits for completion, so the delete
        // that follows never hits a domain still on the route.
        await routes.CreateOrUpdateAsync(waitMode, routeName, data, ct);

        _logger.LogInformation(
            "{Action} custom domain {DomainName} on route {Route} (waitMode={WaitMode})",
            attach ? "Attached" : "Detached", customDomainResourceName, routeName, waitMode);
    }

    /// <summary>
    /// Looks the domain up before deleting it, so a resource that is already gone ends in a 404 and
    /// is treated as done.
    /// </summary>
    public async Task DeleteCustomDomainAsync(string resourceName, CancellationToken ct = default)
    {
        var arm = new ArmClient(new DefaultAzureCredential());
        var domains = GetProfile(arm).GetFrontDoorCustomDomains();
        try
        {
            var response = await domains.GetAsync(resourceName, ct);
            await response.Value.DeleteAsync(Azure.WaitUntil.Completed, ct);
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // Idempotent delete.
        }
    }

    public async Task<FrontDoorDomainState?> GetCustomDomainStateAsync(string resourceName, CancellationToken ct = default)
    {
        var arm = new ArmClient(new DefaultAzureCredential());
        var domains = GetProfile(arm).GetFrontDoorCustomDomains();
        try
        {
            var response = await domains.GetAsync(resourceName, ct);
            var data = response.Value.Data;
            return new FrontDoorDomainState(
                DomainValidationState: data.DomainValidationState?.ToString() ?? "Unknown",
                DeploymentStatus: data.DeploymentStatus?.ToString() ?? "Unknown");
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            // Null means the resource does not exist, which callers tell apart from a failed call.
            return null;
        }
    }

    /// <summary>
    /// Lock order is the local semaphore first, then Redis; the returned handle releases them in
    /// reverse.
    /// </summary>
    private async Task<IAsyncDisposable> AcquireRouteLockAsync(string routeName, CancellationToken ct)
    {
        // Acquire in-process first so we always hold the cheap local gate while waiting on the
        // shared lock — same-instance contention then resolves without burning Redis round-trips.
        var gate = RouteGates.GetOrAdd(routeName, _ => new SemaphoreSlim(1, 1));
        // Gates are kept per route name and never removed, so each distinct route keeps one
        // semaphore for the life of the process.
        await gate.WaitAsync(ct);

        // When Redis is absent or disconnected, only same-process callers are serialized.
        if (_redis is { IsConnected: true } redis)
        {
            var db = redis.GetDatabase();
            var key = $"portal:route-lock:{routeName}";
            // A random token per acquisition means release only frees a lock this caller took, not
            // one re-taken by another replica after the TTL ran out.
            var token = Guid.NewGuid().ToString("N");
            var ttl = TimeSpan.FromSeconds(RouteLockTtlSeconds);
            var deadline = DateTime.UtcNow.AddSeconds(RouteLockAcquireTimeoutSeconds);

            while (!await db.LockTakeAsync(key, token, ttl))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    // Don't deadlock writes forever on a Redis hiccup. The in-process gate still
                    // serializes same-instance callers.
                    _logger.LogWarning(
                        "Redis route-lock timeout for {Route}; proceeding under the in-process gate only.",
                        routeName);
                    break;
                }

                await Task.Delay(250, ct);
            }

            // On timeout the handle still carries the key and token, so release is tried on a lock
            // this caller may not hold.
            return new RouteLock(gate, db, key, token);
        }

        // No Redis fields are set, so disposal only releases the gate.
        return new RouteLock(gate, redisDb: null, key: null, token: null);
    }

    private sealed class RouteLock : IAsyncDisposable
    {
        private readonly SemaphoreSlim _gate;
        private readonly IDatabase? _redisDb;
        private readonly string? _key;
        private readonly string? _token;

        public RouteLock(SemaphoreSlim gate, IDatabase? redisDb, string? key, string? token)
        {
            _gate = gate;
            _redisDb = redisDb;
            _key = key;
            _token = token;
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // The Redis release sits in try so the gate is released in finally even if Redis
                // throws.
                if (_redisDb is not null && _key is not null && _token is not null)
                {
                    await _redisDb.LockReleaseAsync(_key, _token);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
