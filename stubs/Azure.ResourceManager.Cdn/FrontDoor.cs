// Stand-in for the Azure.ResourceManager.Cdn SDK, which is not served here. It holds only the
// Azure Front Door (Standard/Premium) members that Qualetro's AzureFrontDoorClient calls: custom
// domains of a profile (create/get/delete) and the custom-domain list of an endpoint route
// (get/replace). Each call is the ARM REST request the real SDK sends (Microsoft.Cdn, api-version
// below), through the real ArmClient's pipeline (credential, retries, endpoint). Non-success
// answers throw RequestFailedException with the status, as the SDK does.
using System.Text.Json.Nodes;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager.Cdn.Models;

namespace Azure.ResourceManager.Cdn;

/// <summary>ArmClient entry points of the Cdn SDK.</summary>
public static class CdnExtensions
{
    public static ProfileResource GetProfileResource(this ArmClient client, ResourceIdentifier id) => new(client, id);

    public static FrontDoorEndpointResource GetFrontDoorEndpointResource(this ArmClient client, ResourceIdentifier id) => new(client, id);
}

/// <summary>A Front Door / CDN profile.</summary>
public class ProfileResource : ArmResource
{
    internal ProfileResource(ArmClient client, ResourceIdentifier id) : base(client, id)
    {
    }

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string profileName)
        => new($"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Cdn/profiles/{profileName}");

    public FrontDoorCustomDomainCollection GetFrontDoorCustomDomains() => new(Client, Id);
}

/// <summary>An AFD endpoint of a profile.</summary>
public class FrontDoorEndpointResource : ArmResource
{
    internal FrontDoorEndpointResource(ArmClient client, ResourceIdentifier id) : base(client, id)
    {
    }

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string profileName, string endpointName)
        => new($"{ProfileResource.CreateResourceIdentifier(subscriptionId, resourceGroupName, profileName)}/afdEndpoints/{endpointName}");

    public FrontDoorRouteCollection GetFrontDoorRoutes() => new(Client, Id);
}

/// <summary>The custom domains of a profile.</summary>
public class FrontDoorCustomDomainCollection : ArmCollection
{
    internal FrontDoorCustomDomainCollection(ArmClient client, ResourceIdentifier profileId) : base(client, profileId)
    {
    }

    private ResourceIdentifier DomainId(string name) => new($"{Id}/customDomains/{name}");

    /// <summary>
    /// This stub returns Response&lt;T&gt;, where the SDK returns ArmOperation&lt;T&gt;. Only Value
    /// and the raw response carry over.
    /// </summary>
    public async Task<Response<FrontDoorCustomDomainResource>> CreateOrUpdateAsync(
        WaitUntil waitUntil, string customDomainName, FrontDoorCustomDomainData data, CancellationToken cancellationToken = default)
    {
        var id = DomainId(customDomainName);
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, id, data.ToJson(), waitUntil, cancellationToken).ConfigureAwait(false);
        var body = ArmRest.ReadJson(response) ?? data.ToJson();
        return Response.FromValue(new FrontDoorCustomDomainResource(Client, id, FrontDoorCustomDomainData.FromJson(body)), response);
    }

    public async Task<Response<FrontDoorCustomDomainResource>> GetAsync(string customDomainName, CancellationToken cancellationToken = default)
    {
        var id = DomainId(customDomainName);
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, id, null, WaitUntil.Completed, cancellationToken).ConfigureAwait(false);
        var body = ArmRest.ReadJson(response) ?? new JsonObject();
        return Response.FromValue(new FrontDoorCustomDomainResource(Client, id, FrontDoorCustomDomainData.FromJson(body)), response);
    }
}

/// <summary>One custom domain of a profile.</summary>
public class FrontDoorCustomDomainResource : ArmResource
{
    internal FrontDoorCustomDomainResource(ArmClient client, ResourceIdentifier id, FrontDoorCustomDomainData data) : base(client, id)
    {
        Data = data;
    }
    public FrontDoorCustomDomainData Data { get; }

    public static ResourceIdentifier CreateResourceIdentifier(string subscriptionId, string resourceGroupName, string profileName, string customDomainName)
        => new($"{ProfileResource.CreateResourceIdentifier(subscriptionId, resourceGroupName, profileName)}/customDomains/{customDomainName}");

    public async Task<Response> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default)
        => await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Delete, Id, null, waitUntil, cancellationToken).ConfigureAwait(false);
}

/// <summary>Properties of a custom domain.</summary>
public class FrontDoorCustomDomainData
{
    public string? HostName { get; set; }
    public FrontDoorCustomDomainHttpsContent? TlsSettings { get; set; }
    public DomainValidationProperties? ValidationProperties { get; private set; }

    /// <summary>Read-only: Unknown, Submitting, Pending, Approved, ... as ARM reports it.</summary>
    public string? DomainValidationState { get; private set; }

    /// <summary>Read-only: NotStarted, InProgress, Succeeded, Failed.</summary>
    public string? DeploymentStatus { get; private set; }

    internal JsonObject ToJson()
    {
        var properties = new JsonObject { ["hostName"] = HostName };
        if (TlsSettings is not null)
        {
            // A null MinimumTlsVersion is sent here as TLS12, whereas the SDK leaves an unset
            // minimum TLS version out of the request.
            properties["tlsSettings"] = new JsonObject
            {
                ["certificateType"] = TlsSettings.CertificateType.ToString(),
                ["minimumTlsVersion"] = TlsSettings.MinimumTlsVersion == FrontDoorMinimumTlsVersion.Tls1_0 ? "TLS10" : "TLS12",
            };
        }
        return new JsonObject { ["properties"] = properties };
    }

    internal static FrontDoorCustomDomainData FromJson(JsonObject resource)
    {
        var p = resource["properties"] as JsonObject;
        var data = new FrontDoorCustomDomainData
        {
            HostName = (string?)p?["hostName"],
            DomainValidationState = (string?)p?["domainValidationState"],
            DeploymentStatus = (string?)p?["deploymentStatus"],
        };
        if (p?["validationProperties"] is JsonObject v)
            data.ValidationProperties = new DomainValidationProperties((string?)v["validationToken"], (string?)v["expirationDate"]);
        if (p?["tlsSettings"] is JsonObject t && Enum.TryParse<FrontDoorCertificateType>((string?)t["certificateType"], true, out var type))
            data.TlsSettings = new FrontDoorCustomDomainHttpsContent(type)
            {
                MinimumTlsVersion = (string?)t["minimumTlsVersion"] == "TLS10" ? FrontDoorMinimumTlsVersion.Tls1_0 : FrontDoorMinimumTlsVersion.Tls1_2,
            };
        return data;
    }
}

/// <summary>The routes of an AFD endpoint.</summary>
public class FrontDoorRouteCollection : ArmCollection
{
    internal FrontDoorRouteCollection(ArmClient client, ResourceIdentifier endpointId) : base(client, endpointId)
    {
    }

    private ResourceIdentifier RouteId(string name) => new($"{Id}/routes/{name}");

    public async Task<Response<FrontDoorRouteResource>> GetAsync(string routeName, CancellationToken cancellationToken = default)
    {
        var id = RouteId(routeName);
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Get, id, null, WaitUntil.Completed, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(new FrontDoorRouteResource(Client, id, new FrontDoorRouteData(ArmRest.ReadJson(response) ?? new JsonObject())), response);
    }

    /// <summary>PUT of the route as read, with its custom-domain list replaced by <see cref="FrontDoorRouteData.CustomDomains"/>.</summary>
    public async Task<Response<FrontDoorRouteResource>> CreateOrUpdateAsync(
        WaitUntil waitUntil, string routeName, FrontDoorRouteData data, CancellationToken cancellationToken = default)
    {
        var id = RouteId(routeName);
        var response = await ArmRest.SendAsync(Pipeline, Endpoint, RequestMethod.Put, id, data.ToJson(), waitUntil, cancellationToken).ConfigureAwait(false);
        return Response.FromValue(new FrontDoorRouteResource(Client, id, new FrontDoorRouteData(ArmRest.ReadJson(response) ?? data.ToJson())), response);
    }
}

public class FrontDoorRouteResource : ArmResource
{
    internal FrontDoorRouteResource(ArmClient client, ResourceIdentifier id, FrontDoorRouteData data) : base(client, id)
    {
        Data = data;
    }
    public FrontDoorRouteData Data { get; }
}

/// <summary>A route as read from ARM; every property but the custom-domain list is sent back unchanged.</summary>
public class FrontDoorRouteData
{
    private readonly JsonObject _resource;

    internal FrontDoorRouteData(JsonObject resource)
    {
        _resource = resource;
        if (resource["properties"] is JsonObject p && p["customDomains"] is JsonArray domains)
        {
            foreach (var d in domains.OfType<JsonObject>())
            {
                if ((string?)d["id"] is { Length: > 0 } id)
                    CustomDomains.Add(new FrontDoorActivatedResourceInfo { Id = new ResourceIdentifier(id), IsActive = (bool?)d["isActive"] });
            }
        }
    }

    public IList<FrontDoorActivatedResourceInfo> CustomDomains { get; } = new List<FrontDoorActivatedResourceInfo>();

    internal JsonObject ToJson()
    {
        var resource = (JsonObject)_resource.DeepClone();
        var properties = resource["properties"] as JsonObject ?? new JsonObject();
        var domains = new JsonArray();
        foreach (var d in CustomDomains)
            domains.Add(new JsonObject { ["id"] = d.Id?.ToString() });
        properties["customDomains"] = domains;
        resource["properties"] = properties;
        return resource;
    }
}

/// <summary>The ARM REST calls behind the resources above.</summary>
internal static class ArmRest
{
    internal const string ApiVersion = "2023-05-01";

    internal static async Task<Response> SendAsync(
        HttpPipeline pipeline, Uri endpoint, RequestMethod method, ResourceIdentifier id, JsonObject? body, WaitUntil waitUntil, CancellationToken ct)
    {
        var response = await SendRawAsync(pipeline, method, new Uri(endpoint, $"{id}?api-version={ApiVersion}"), body, ct).ConfigureAwait(false);
        // The response returned is the first answer even after polling, so the Data built from it
        // reflects that answer. The SDK's completed operation instead yields the resource as it
        // stands once the operation has ended.
        if (waitUntil == WaitUntil.Completed && (response.Status == 201 || response.Status == 202))
            await WaitForCompletionAsync(pipeline, response, ct).ConfigureAwait(false);
        return response;
    }

    private static async Task<Response> SendRawAsync(HttpPipeline pipeline, RequestMethod method, Uri uri, JsonObject? body, CancellationToken ct)
    {
        // Not disposed: the buffered response is returned to the caller.
        var message = pipeline.CreateMessage();
        message.Request.Method = method;
        message.Request.Uri.Reset(uri);
        message.Request.Headers.Add("Accept", "application/json");
        if (body is not null)
        {
            message.Request.Headers.Add("Content-Type", "application/json");
            message.Request.Content = RequestContent.Create(BinaryData.FromString(body.ToJsonString()));
        }
        await pipeline.SendAsync(message, ct).ConfigureAwait(false);
        var response = message.Response;
        if (response.Status >= 400)
            throw new RequestFailedException(response);
        return response;
    }

    /// <summary>
    /// Follows the long-running-operation headers of a 201/202 answer (Azure-AsyncOperation, else
    /// Location) until ARM reports a terminal state; a failed or canceled operation throws.
    /// </summary>
    private static async Task WaitForCompletionAsync(HttpPipeline pipeline, Response initial, CancellationToken ct)
    {
        var useAsyncOperation = initial.Headers.TryGetValue("Azure-AsyncOperation", out var pollUrl);
        if (!useAsyncOperation && !initial.Headers.TryGetValue("Location", out pollUrl))
            return;

        var delay = RetryAfter(initial);
        while (true)
        {
            await Task.Delay(delay, ct).ConfigureAwait(false);
            var poll = await SendRawAsync(pipeline, RequestMethod.Get, new Uri(pollUrl!), null, ct).ConfigureAwait(false);
            delay = RetryAfter(poll);

            if (!useAsyncOperation)
            {
                if (poll.Status != 202) return;
                continue;
            }

            var status = (string?)ReadJson(poll)?["status"];
            if (string.Equals(status, "Succeeded", StringComparison.OrdinalIgnoreCase))
                return;
            if (string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "Canceled", StringComparison.OrdinalIgnoreCase))
                throw new RequestFailedException(poll.Status, $"Long-running operation ended with status '{status}'.");
        }
    }

    private static TimeSpan RetryAfter(Response response)
        => response.Headers.TryGetValue("Retry-After", out var value) && int.TryParse(value, out var seconds) && seconds > 0
            ? TimeSpan.FromSeconds(Math.Min(seconds, 30))
            : TimeSpan.FromSeconds(5);

    internal static JsonObject? ReadJson(Response response)
    {
        if (response.Content is null || response.Content.ToMemory().Length == 0)
            return null;
        try
        {
            return JsonNode.Parse(response.Content.ToString()) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
