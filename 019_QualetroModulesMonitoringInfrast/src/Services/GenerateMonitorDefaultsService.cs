/*
 * Builds a suggested monitor configuration from an endpoint description. GenerateDefaults first
 * resolves path placeholders through SubstitutePathParameters. It then joins the base URL,
 * optional base path and path into one target URL, and picks a status code and schema-validation
 * mode from the method and whether a response schema exists. A placeholder without a supplied
 * value does not cause a failure: it becomes a double-braced variable and is reported in the
 * returned warnings list.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Application.Services;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Generates smart defaults for creating a monitor from an API endpoint.
/// </summary>
public class GenerateMonitorDefaultsService : IGenerateMonitorDefaultsService
{
    public MonitorDefaults GenerateDefaults(
        EndpointMonitoringInfoDto endpoint,
        string baseUrl,
        int defaultIntervalSeconds = 300,
        int defaultTimeoutSeconds = 30,
        Dictionary<string, string>? pathParameterValues = null,
        string? basePath = null)
    {
        // Upper-casing first lets the POST match below and the name prefix work whatever case the
        // endpoint uses; for example, "post" yields status 201 and a name starting "POST".
        var method = endpoint.Method.ToUpperInvariant();
        var warnings = new List<string>();

        // Resolve path parameters
        var resolvedPath = endpoint.Path;
        if (endpoint.HasPathParameters)
        {
            resolvedPath = SubstitutePathParameters(resolvedPath, endpoint.PathParameters, pathParameterValues, warnings);
        }

        // Build full URL
        var cleanBase = baseUrl.TrimEnd('/');
        // Trailing slashes are trimmed and a leading slash is added to the path, so base "host/",
        // base path "/v1/" and path "users/5" join as "host" + "/v1" + "/users/5".
        var cleanBasePath = string.IsNullOrWhiteSpace(basePath) ? "" : basePath.TrimEnd('/');
        var pathWithSlash = resolvedPath.StartsWith('/') ? resolvedPath : $"/{resolvedPath}";
        var targetUrl = cleanBase + cleanBasePath + pathWithSlash;

        // Generate name: "METHOD path" with original {id} style for readability
        var displayPath = string.IsNullOrEmpty(cleanBasePath) ? pathWithSlash : cleanBasePath + pathWithSlash;
        // The name carries the resolved path, so a supplied value shows as itself and an unfilled
        // parameter shows as {{param}}.
        var name = $"{method} {displayPath}";

        // Derive expected status code from HTTP method
        var expectedStatusCode = method switch
        {
            "POST" => 201,
            _ => 200
        };

        // Enable schema validation only if response schema is defined
        var schemaValidationOnFailure = endpoint.HasResponseSchema ? "warn" : "off";

        return new MonitorDefaults(
            Name: name,
            TargetUrl: targetUrl,
            HttpMethod: method,
            ExpectedStatusCode: expectedStatusCode,
            SchemaValidationMode: schemaValidationOnFailure,
            IntervalSeconds: defaultIntervalSeconds,
            TimeoutSeconds: defaultTimeoutSeconds,
            Warnings: warnings);
    }

    private static string SubstitutePathParameters(
        string path,
        IReadOnlyList<string> pathParameters,
        Dictionary<string, string>? values,
        List<string> warnings)
    {
        var result = path;

        // Each parameter replaces only its own token, so the order of the list does not change the
        // result.
        foreach (var param in pathParameters)
        {
            // A null dictionary, a missing key and a blank or whitespace-only value all take the
            // fallback branch and add one warning per parameter.
            if (values != null && values.TryGetValue(param, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                // The triple braces in the interpolated string produce the literal single-braced
                // token, for example {id}, which is the form matched in the path.
                result = result.Replace($"{{{param}}}", value);
            }
            else
            {
                // Keep env var syntax for user to fill in
                result = result.Replace($"{{{param}}}", $"{{{{{param}}}}}");
                warnings.Add($"Path parameter '{param}' has no value — using environment variable syntax '{{{{{param}}}}}'");
            }
        }

        return result;
    }
}
