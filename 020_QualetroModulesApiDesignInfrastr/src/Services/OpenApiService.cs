using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Reader;
using Microsoft.OpenApi.YamlReader;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;
using OpenApiVersion = Qualetro.Modules.ApiDesign.Domain.Enums.OpenApiVersion;
using SpecificationFormat = Qualetro.Modules.ApiDesign.Domain.Enums.SpecificationFormat;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// OpenAPI parsing, validation and re-serialization over Microsoft.OpenApi (JSON and YAML, 3.0 and
/// 3.1 documents).
/// </summary>
public class OpenApiService(IPostmanService postmanService, IInsomniaExportService insomniaExportService) : IOpenApiService
{
    /// <summary>
    /// Prefix for internal schema references, e.g. Id "Pet" → "#/components/schemas/Pet".
    /// </summary>
    private const string ComponentSchemaPrefix = "#/components/schemas/";

    /// <summary>
    /// Without a given format, the format is detected from the content. On failure every content
    /// field is null, but the version, errors and warnings are still reported.
    /// </summary>
    public async Task<OpenApiParseResult> ParseAsync(string content, SpecificationFormat? format = null)
    {
        var detected = format ?? DetectFormat(content);
        var (document, diagnostic) = await ReadAsync(content, detected);
        var errors = ToErrors(diagnostic);
        var warnings = ToWarnings(diagnostic);
        var version = ToVersion(diagnostic);

        if (document is null || errors.Count > 0)
        {
            // The reader can return no document and no error; this keeps a failed result from
            // having an empty error list.
            if (document is null && errors.Count == 0)
                errors = [new OpenApiError("#", "The content is not an OpenAPI document.")];
            return new OpenApiParseResult(false, version, detected, null, null, null, null, null, null, errors, warnings);
        }

        // Any version other than 3.1, an unknown one included, is serialized as 3.0.
        var specVersion = version == OpenApiVersion.V3_1 ? OpenApiSpecVersion.OpenApi3_1 : OpenApiSpecVersion.OpenApi3_0;
        var components = document.Components;

        var endpoints = new List<ParsedEndpoint>();
        foreach (var (path, pathItem) in document.Paths ?? new OpenApiPaths())
        {
            // Path items without operations add no endpoints.
            if (pathItem?.Operations is null) continue;
            foreach (var (method, operation) in pathItem.Operations)
            {
                // Path-level parameters apply to every operation unless the operation redefines
                // the same name and location.
                var parameters = (operation.Parameters ?? [])
                    .Concat((pathItem.Parameters ?? []).Where(pp =>
                        !(operation.Parameters ?? []).Any(op => op.Name == pp.Name && op.In == pp.In)))
                    .Select(p => ToParsedParameter(p, specVersion))
                    .ToList();

                // Method is upper-cased ("get" → "GET"). A tag without a name falls back to its
                // reference id, and empty ones are dropped. Responses with non-numeric keys are
                // dropped.
                endpoints.Add(new ParsedEndpoint(
                    Path: path,
                    Method: method.Method.ToUpperInvariant(),
                    Summary: operation.Summary,
                    Description: operation.Description,
                    OperationId: operation.OperationId,
                    Tags: (operation.Tags ?? new HashSet<OpenApiTagReference>()).Select(t => t.Name ?? t.Reference.Id ?? string.Empty)
                        .Where(t => t.Length > 0).ToList(),
                    IsDeprecated: operation.Deprecated,
                    Parameters: parameters,
                    RequestBody: operation.RequestBody is null ? null : ToParsedRequestBody(operation.RequestBody, specVersion),
                    Responses: (operation.Responses ?? new OpenApiResponses())
                        .Select(r => ToParsedResponse(r.Key, r.Value, specVersion))
                        .Where(r => r is not null)
                        .Select(r => r!)
                        .ToList(),
                    Security: operation.Security is null ? null : ToSecurity(operation.Security)));
            }
        }

        var schemas = (components?.Schemas ?? new Dictionary<string, IOpenApiSchema>())
            .Select(s => new ParsedSchema(s.Key, s.Value.Description, Serialize(s.Value, specVersion)))
            .ToList();

        var responseComponents = (components?.Responses ?? new Dictionary<string, IOpenApiResponse>())
            .Select(r =>
            {
                var (contentType, media) = FirstMedia(r.Value.Content);
                var headers = ToResponseHeaders(r.Value.Headers, specVersion);
                // The header names are also stored as a JSON array, e.g. ["X-Rate-Limit"], or null
                // when there are none.
                return new ParsedResponseComponent(
                    r.Key,
                    r.Value.Description,
                    contentType,
                    SchemaJson(media?.Schema, specVersion),
                    SchemaRef(media?.Schema),
                    headers.Count == 0 ? null : JsonSerializer.Serialize(headers.Select(h => h.Name)),
                    headers);
            })
            .ToList();

        var parameterComponents = (components?.Parameters ?? new Dictionary<string, IOpenApiParameter>())
            .Select(p =>
            {
                var parsed = ToParsedParameter(p.Value, specVersion);
                return new ParsedParameterComponent(p.Key, parsed.In, parsed.Required, parsed.Description,
                    parsed.SchemaType, parsed.SchemaFormat, parsed.SchemaJson, parsed.SchemaRef);
            })
            .ToList();

        var requestBodyComponents = (components?.RequestBodies ?? new Dictionary<string, IOpenApiRequestBody>())
            .Select(b =>
            {
                var (contentType, media) = FirstMedia(b.Value.Content);
                // With no content at all, the content type falls back to application/json.
                return new ParsedRequestBodyComponent(b.Key, b.Value.Required, b.Value.Description,
                    contentType ?? "application/json", SchemaJson(media?.Schema, specVersion), SchemaRef(media?.Schema));
            })
            .ToList();

        var headerComponents = (components?.Headers ?? new Dictionary<string, IOpenApiHeader>())
            .Select(h => new ParsedHeaderComponent(
                h.Key,
                h.Value.Description,
                h.Value.Required,
                TypeName(h.Value.Schema),
                h.Value.Schema?.Format,
                NodeToString(h.Value.Example ?? h.Value.Schema?.Example),
                NodeToString(h.Value.Schema?.Default),
                h.Value.Deprecated,
                SchemaRef(h.Value.Schema)))
            .ToList();

        // A missing scheme type reads as "http", the location is lower-cased ("Header" →
        // "header"), and flows are kept as serialized JSON.
        var securitySchemes = (components?.SecuritySchemes ?? new Dictionary<string, IOpenApiSecurityScheme>())
            .Select(s => new ParsedSecuritySchemeComponent(
                s.Key,
                s.Value.Type?.ToString() ?? "http",
                s.Value.Scheme,
                s.Value.BearerFormat,
                s.Value.Description,
                s.Value.Name,
                s.Value.In?.ToString().ToLowerInvariant(),
                s.Value.OpenIdConnectUrl?.ToString(),
                s.Value.Flows is null ? null : Serialize(s.Value.Flows, specVersion)))
            .ToList();

        // Tags without a name are dropped.
        var tags = (document.Tags ?? new HashSet<OpenApiTag>())
            .Where(t => !string.IsNullOrEmpty(t.Name))
            .Select(t => new ParsedTagDefinition(t.Name!, t.Description))
            .ToList();

        // Only the first server URL is kept, and the license identifier wins over the license
        // name.
        return new OpenApiParseResult(
            Success: true,
            Version: version,
            DetectedFormat: detected,
            Title: document.Info?.Title,
            SpecVersion: document.Info?.Version,
            Description: document.Info?.Description,
            ServerUrl: document.Servers?.FirstOrDefault()?.Url,
            ContactEmail: document.Info?.Contact?.Email,
            LicenseIdentifier: document.Info?.License?.Identifier ?? document.Info?.License?.Name,
            Errors: errors,
            Warnings: warnings,
            Endpoints: endpoints,
            Schemas: schemas,
            ResponseComponents: responseComponents,
            ParameterComponents: parameterComponents,
            SecuritySchemeComponents: securitySchemes,
            RequestBodyComponents: requestBodyComponents,
            TagDefinitions: tags,
            HeaderComponents: headerComponents,
            DocumentSecurity: document.Security is null ? null! : ToSecurity(document.Security));
    }

    /// <summary>
    /// The current format must be given, since nothing is detected here. An unreadable document
    /// throws InvalidOperationException listing "pointer: message" pairs joined by "; ".
    /// </summary>
    public async Task<string> GenerateAsync(string content, SpecificationFormat currentFormat, SpecificationFormat outputFormat)
    {
        var (document, diagnostic) = await ReadAsync(content, currentFormat);
        var errors = ToErrors(diagnostic);
        if (document is null || errors.Count > 0)
        {
            throw new InvalidOperationException(
                "The OpenAPI document could not be read: " +
                string.Join("; ", errors.Select(e => $"{e.Path}: {e.Message}")));
        }

        // The document keeps the OpenAPI version it was written in.
        var specVersion = ToVersion(diagnostic) == OpenApiVersion.V3_1
            ? OpenApiSpecVersion.OpenApi3_1
            : OpenApiSpecVersion.OpenApi3_0;

        using var writer = new StringWriter();
        // The Postman and Insomnia converters take the JSON text, so only Yaml output gets the
        // YAML writer.
        IOpenApiWriter openApiWriter = outputFormat == SpecificationFormat.Yaml
            ? new OpenApiYamlWriter(writer)
            : new OpenApiJsonWriter(writer);
        document.SerializeAs(specVersion, openApiWriter);
        // Flushed before ToString so that all written text is in the buffer.
        writer.Flush();
        // Postman and Insomnia are converted from the JSON document, named after its title and version.
        var (title, version) = (document.Info?.Title ?? "", document.Info?.Version ?? "");
        return outputFormat switch
        {
            SpecificationFormat.Postman => await postmanService.ConvertFromOpenApiAsync(writer.ToString(), title, version),
            SpecificationFormat.Insomnia => await insomniaExportService.ConvertFromOpenApiAsync(writer.ToString(), title, version),
            _ => writer.ToString()
        };
    }

    /// <summary>
    /// Warnings never make content invalid; only errors do.
    /// </summary>
    public async Task<OpenApiValidationResult> ValidateAsync(string content, SpecificationFormat? format = null)
    {
        if (string.IsNullOrWhiteSpace(content))
            return new OpenApiValidationResult(false, null, [new OpenApiError("#", "The content is empty.")], []);

        var (document, diagnostic) = await ReadAsync(content, format ?? DetectFormat(content));
        var errors = ToErrors(diagnostic);
        if (document is null && errors.Count == 0)
            errors = [new OpenApiError("#", "The content is not an OpenAPI document.")];

        return new OpenApiValidationResult(errors.Count == 0, ToVersion(diagnostic), errors, ToWarnings(diagnostic));
    }

    /// <summary>
    /// The byte order mark is trimmed too, so UTF-8 JSON saved with a BOM is still detected as
    /// JSON.
    /// </summary>
    public SpecificationFormat DetectFormat(string content)
    {
        // JSON documents open with an object or array; anything else is read as YAML.
        var trimmed = content.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return trimmed.StartsWith('{') || trimmed.StartsWith('[')
            ? SpecificationFormat.Json
            : SpecificationFormat.Yaml;
    }

    /// <summary>
    /// Any read exception except OutOfMemoryException becomes one error at "#" with a null
    /// document, so callers get a diagnostic rather than a throw.
    /// </summary>
    private static async Task<(OpenApiDocument? Document, OpenApiDiagnostic? Diagnostic)> ReadAsync(
        string content, SpecificationFormat format)
    {
        // The default rule set puts validation errors into the diagnostic. AddYamlReader registers
        // the reader used for the Yaml format.
        var settings = new OpenApiReaderSettings { RuleSet = ValidationRuleSet.GetDefaultRuleSet() };
        settings.AddYamlReader();
        var readerFormat = format == SpecificationFormat.Json ? OpenApiConstants.Json : OpenApiConstants.Yaml;

        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            var result = await OpenApiDocument.LoadAsync(stream, readerFormat, settings);
            return (result.Document, result.Diagnostic);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var diagnostic = new OpenApiDiagnostic();
            diagnostic.Errors.Add(new Microsoft.OpenApi.OpenApiError("#", ex.Message));
            return (null, diagnostic);
        }
    }

    /// <summary>
    /// Errors without a pointer are reported at the document root "#".
    /// </summary>
    private static List<OpenApiError> ToErrors(OpenApiDiagnostic? diagnostic)
        => (diagnostic?.Errors ?? []).Select(e => new OpenApiError(e.Pointer ?? "#", e.Message)).ToList();

    private static List<OpenApiWarning> ToWarnings(OpenApiDiagnostic? diagnostic)
        => (diagnostic?.Warnings ?? []).Select(w => new OpenApiWarning(w.Pointer ?? "#", w.Message)).ToList();

    /// <summary>
    /// An absent diagnostic or an unrecognized version gives null.
    /// </summary>
    private static OpenApiVersion? ToVersion(OpenApiDiagnostic? diagnostic) => diagnostic?.SpecificationVersion switch
    {
        OpenApiSpecVersion.OpenApi3_0 => OpenApiVersion.V3_0,
        OpenApiSpecVersion.OpenApi3_1 => OpenApiVersion.V3_1,
        _ => null
    };

    /// <summary>
    /// The location is lower-cased ("Path" → "path") and defaults to "query" when absent. The
    /// parameter's own example wins over the schema's.
    /// </summary>
    private static ParsedParameter ToParsedParameter(IOpenApiParameter parameter, OpenApiSpecVersion specVersion)
        => new(
            Name: parameter.Name ?? string.Empty,
            In: parameter.In?.ToString().ToLowerInvariant() ?? "query",
            Required: parameter.Required,
            Description: parameter.Description,
            SchemaType: TypeName(parameter.Schema),
            SchemaFormat: parameter.Schema?.Format,
            SchemaJson: SchemaJson(parameter.Schema, specVersion),
            SchemaRef: SchemaRef(parameter.Schema),
            ParameterComponentRef: parameter is OpenApiParameterReference pr ? pr.Reference.Id : null,
            DefaultValue: NodeToString(parameter.Schema?.Default),
            Example: NodeToString(parameter.Example ?? parameter.Schema?.Example));

    private static ParsedRequestBody ToParsedRequestBody(IOpenApiRequestBody body, OpenApiSpecVersion specVersion)
    {
        var (contentType, media) = FirstMedia(body.Content);
        return new ParsedRequestBody(
            contentType,
            body.Required,
            body.Description,
            SchemaJson(media?.Schema, specVersion),
            SchemaRef(media?.Schema),
            body is OpenApiRequestBodyReference rr ? rr.Reference.Id : null);
    }

    /// <summary>
    /// Only numeric status codes can be held; range keys such as 2XX and "default" are skipped.
    /// </summary>
    private static ParsedResponse? ToParsedResponse(string statusCode, IOpenApiResponse response, OpenApiSpecVersion specVersion)
    {
        if (!int.TryParse(statusCode, out var code)) return null;
        var (contentType, media) = FirstMedia(response.Content);
        var headers = ToResponseHeaders(response.Headers, specVersion);
        return new ParsedResponse(
            code,
            response.Description,
            contentType,
            SchemaJson(media?.Schema, specVersion),
            SchemaRef(media?.Schema),
            response is OpenApiResponseReference rr ? rr.Reference.Id : null,
            headers.Count == 0 ? null : headers);
    }

    private static List<ParsedResponseHeader> ToResponseHeaders(IDictionary<string, IOpenApiHeader>? headers, OpenApiSpecVersion specVersion)
        => (headers ?? new Dictionary<string, IOpenApiHeader>())
            .Select(h => new ParsedResponseHeader(
                h.Key,
                h.Value.Description,
                h.Value.Required,
                TypeName(h.Value.Schema),
                h.Value.Schema?.Format,
                NodeToString(h.Value.Example ?? h.Value.Schema?.Example),
                h.Value is OpenApiHeaderReference hr ? hr.Reference.Id : null))
            .ToList();

    /// <summary>
    /// All requirement objects are flattened into a single list of scheme name and scopes; how the
    /// schemes were grouped into requirements is not kept.
    /// </summary>
    private static List<ParsedSecurityRequirement> ToSecurity(IEnumerable<OpenApiSecurityRequirement> requirements)
        => requirements
            .SelectMany(r => r)
            .Select(kv => new ParsedSecurityRequirement(kv.Key.Reference.Id ?? string.Empty, kv.Value.ToList()))
            .ToList();

    /// <summary>JSON is preferred when an operation offers several media types.</summary>
    private static (string? ContentType, OpenApiMediaType? Media) FirstMedia(IDictionary<string, OpenApiMediaType>? content)
    {
        if (content is null || content.Count == 0) return (null, null);
        // {"text/plain", "application/problem+json"} picks the second, since any key containing
        // "json" matches.
        var pick = content.FirstOrDefault(c => c.Key.Contains("json", StringComparison.OrdinalIgnoreCase));
        // When nothing matched, FirstOrDefault returns a default pair whose key is null, so the
        // first entry in dictionary order is used.
        if (pick.Key is null) pick = content.First();
        return (pick.Key, pick.Value);
    }

    /// <summary>Inline schemas are written out as JSON; a bare component reference gives null.</summary>
    private static string? SchemaJson(IOpenApiSchema? schema, OpenApiSpecVersion specVersion)
        => schema is null or OpenApiSchemaReference ? null : Serialize(schema, specVersion);

    private static string? SchemaRef(IOpenApiSchema? schema)
        => schema is OpenApiSchemaReference sr
            ? (sr.Reference.IsExternal ? sr.Reference.ReferenceV3 : ComponentSchemaPrefix + sr.Reference.Id)
            : null;

    /// <summary>The JSON Schema type name, leaving out "null" from a nullable union.</summary>
    private static string? TypeName(IOpenApiSchema? schema)
    {
        if (schema?.Type is not { } type) return null;
        // String|Null → "string" and Null alone → "null". Several non-null flags give the enum's
        // list text, e.g. "string, integer".
        var withoutNull = type & ~JsonSchemaType.Null;
        return withoutNull == 0 ? "null" : withoutNull.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// String values come back unquoted; anything else comes back as JSON text, e.g. 5 → "5",
    /// {"a":1} → {"a":1}.
    /// </summary>
    private static string? NodeToString(JsonNode? node) => node switch
    {
        null => null,
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        _ => node.ToJsonString()
    };

    /// <summary>
    /// Anything other than 3.1 is written with the 3.0 serializer.
    /// </summary>
    private static string Serialize(IOpenApiSerializable element, OpenApiSpecVersion specVersion)
    {
        using var writer = new StringWriter();
        var jsonWriter = new OpenApiJsonWriter(writer);
        if (specVersion == OpenApiSpecVersion.OpenApi3_1)
            element.SerializeAsV31(jsonWriter);
        else
            element.SerializeAsV3(jsonWriter);
        writer.Flush();
        return writer.ToString();
    }
}
