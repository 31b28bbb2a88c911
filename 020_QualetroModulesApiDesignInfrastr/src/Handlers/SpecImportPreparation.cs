using System.Text.Json;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Import content after format detection, the Swagger 2.0 and 3.0 → 3.1 conversions and parsing.
/// SchemaRenames maps an original component schema name to its shortened name (only the names
/// that changed).
/// </summary>
internal sealed record PreparedSpecImport(
    OpenApiParseResult Parse,
    string Content,
    SpecificationFormat Format,
    bool WasConverted,
    string? DetectedOpenApiVersion,
    IReadOnlyDictionary<string, string> SchemaRenames);

/// <summary>
/// The steps shared by ImportApiSpec and ValidateSpecImport: both read the content the same way,
/// so a validation reports the counts an import of the same content would create.
/// </summary>
internal static class SpecImportPreparation
{
    public const string ComponentSchemaRefPrefix = "#/components/schemas/";

    public static async Task<PreparedSpecImport> PrepareAsync(
        string content,
        SpecificationFormat? format,
        bool convertToOpenApi31,
        bool shortenSchemaNames,
        IImportFormatDetector formatDetector,
        IOpenApiService openApiService,
        IOpenApiVersionConverter versionConverter,
        IPostmanImportService postmanImporter,
        IInsomniaImportService insomniaImporter)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            var empty = new OpenApiParseResult(false, null, format ?? SpecificationFormat.Json, null, null, null, null, null, null,
                [new OpenApiError("#", "The content is empty.")], []);
            return new PreparedSpecImport(empty, content ?? string.Empty, empty.DetectedFormat, false, null, new Dictionary<string, string>());
        }

        ImportFormatDetectionResult detection;
        try
        {
            detection = formatDetector.Detect(content);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // A non-string "openapi" value or a fractional export format is not a known format.
            detection = new ImportFormatDetectionResult(DetectedImportFormat.Unknown, null, null);
        }

        var effectiveFormat = format ?? detection.SpecFormat ?? openApiService.DetectFormat(content);
        var detectedVersion = detection.Format == DetectedImportFormat.OpenApi ? detection.FormatVersion : null;
        var wasConverted = false;
        OpenApiParseResult parse;

        switch (effectiveFormat)
        {
            case SpecificationFormat.Postman:
                parse = postmanImporter.Parse(content);
                break;
            case SpecificationFormat.Insomnia:
                parse = insomniaImporter.Parse(content);
                break;
            default:
                // Swagger 2.0 is rewritten as OpenAPI 3.0 in the same format before import; when
                // the document can't be read, the original is parsed below to report its errors.
                if (detectedVersion?.StartsWith("2.", StringComparison.Ordinal) == true)
                {
                    try
                    {
                        content = await openApiService.GenerateAsync(content, effectiveFormat, effectiveFormat);
                        wasConverted = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                if (convertToOpenApi31 && (wasConverted || detectedVersion?.StartsWith("3.0", StringComparison.Ordinal) == true))
                {
                    try
                    {
                        content = versionConverter.ConvertFrom30To31(content, effectiveFormat);
                    }
                    catch (JsonException)
                    {
                        // Malformed JSON is left to the parser, which reports it.
                    }
                }

                parse = await openApiService.ParseAsync(content, effectiveFormat);
                break;
        }

        parse = Normalize(parse);
        var renames = shortenSchemaNames && parse.Success
            ? ShortenSchemaNames(parse.Schemas)
            : new Dictionary<string, string>();

        return new PreparedSpecImport(parse, content, effectiveFormat, wasConverted, detectedVersion, renames);
    }

    /// <summary>
    /// The result of a validation, or of an import when a specification id is given. Counts come
    /// from the parsed document.
    /// </summary>
    public static ImportResultDto ToResult(
        PreparedSpecImport prepared,
        bool createFoldersFromTags,
        Guid? specificationId = null,
        string? name = null,
        string? version = null)
    {
        var parse = prepared.Parse;
        var (linked, inline) = CountSchemaLinks(parse);
        return new ImportResultDto(
            Success: parse.Success,
            SpecificationId: specificationId,
            Name: name ?? parse.Title,
            Version: version ?? parse.SpecVersion,
            Errors: parse.Errors.Select(e => new ValidationErrorDto(e.Path, e.Message)).ToList(),
            Warnings: parse.Warnings.Select(w => new ValidationWarningDto(w.Path, w.Message)).ToList(),
            EndpointCount: parse.Endpoints.Count,
            SchemaCount: parse.Schemas.Count,
            ResponseComponentCount: parse.ResponseComponents.Count,
            ParameterComponentCount: parse.ParameterComponents.Count,
            SecuritySchemeComponentCount: parse.SecuritySchemeComponents.Count,
            RequestBodyComponentCount: parse.RequestBodyComponents.Count,
            HeaderComponentCount: parse.HeaderComponents.Count,
            FolderCount: createFoldersFromTags ? FolderNames(parse).Count : 0,
            LinkedSchemaCount: linked,
            InlineSchemaCount: inline,
            WasConverted: prepared.WasConverted,
            DetectedOpenApiVersion: prepared.DetectedOpenApiVersion);
    }

    /// <summary>
    /// One folder per distinct folder name of the endpoints, in first-seen order.
    /// </summary>
    public static List<string> FolderNames(OpenApiParseResult parse) =>
        parse.Endpoints
            .Select(FolderNameFor)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// An endpoint's folder is its first tag; an untagged endpoint goes to the folder of its first
    /// path segment, and a path that starts with a parameter gets none.
    /// </summary>
    public static string? FolderNameFor(ParsedEndpoint endpoint)
    {
        var name = endpoint.Tags.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim();
        if (name is null)
        {
            var segment = endpoint.Path.TrimStart('/').Split('/')[0];
            name = segment.Length == 0 || segment.StartsWith('{') || segment.StartsWith(':') ? null : segment;
        }

        // Folder names are limited to 100 characters.
        return name is { Length: > 100 } ? name[..100] : name;
    }

    /// <summary>The component name of a local "#/components/schemas/..." reference.</summary>
    public static string? SchemaRefName(string? schemaRef) =>
        schemaRef is not null && schemaRef.StartsWith(ComponentSchemaRefPrefix, StringComparison.Ordinal)
            ? schemaRef[ComponentSchemaRefPrefix.Length..]
            : null;

    /// <summary>
    /// Points the local schema refs of a stored schema JSON at the shortened names.
    /// </summary>
    public static string? RewriteSchemaRefs(string? json, IReadOnlyDictionary<string, string> renames) =>
        json is null || renames.Count == 0 ? json : SchemaRefRewriter.RewriteRefs(json, renames);

    /// <summary>
    /// Linked: endpoints whose request body or a response references a component schema of the
    /// document. Inline: endpoints with at least one request or response schema that can't be
    /// linked and is stored as schema JSON.
    /// </summary>
    private static (int Linked, int Inline) CountSchemaLinks(OpenApiParseResult parse)
    {
        var names = parse.Schemas.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        int linked = 0, inline = 0;
        foreach (var endpoint in parse.Endpoints)
        {
            var schemas = endpoint.Responses.Select(r => (r.SchemaJson, r.SchemaRef)).ToList();
            if (endpoint.RequestBody is not null)
                schemas.Add((endpoint.RequestBody.SchemaJson, endpoint.RequestBody.SchemaRef));

            bool IsLinked((string? Json, string? Ref) s) => SchemaRefName(s.Ref) is { } n && names.Contains(n);
            if (schemas.Any(IsLinked)) linked++;
            if (schemas.Any(s => s.SchemaJson is not null && !IsLinked(s))) inline++;
        }

        return (linked, inline);
    }

    /// <summary>
    /// Fills the collections an importer left null and drops endpoints and parameter components
    /// that can't be stored (an HTTP method or parameter location outside the model), with a
    /// warning for each.
    /// </summary>
    private static OpenApiParseResult Normalize(OpenApiParseResult parse)
    {
        var warnings = parse.Warnings.ToList();
        var endpoints = new List<ParsedEndpoint>();
        foreach (var endpoint in parse.Endpoints ?? [])
        {
            if (Enum.TryParse<HttpMethodType>(endpoint.Method, ignoreCase: true, out _) && !string.IsNullOrWhiteSpace(endpoint.Path))
                endpoints.Add(endpoint);
            else
                warnings.Add(new OpenApiWarning($"#/paths/{endpoint.Path}", $"Method {endpoint.Method} is not supported and was skipped."));
        }

        var parameterComponents = new List<ParsedParameterComponent>();
        foreach (var component in parse.ParameterComponents ?? [])
        {
            if (Enum.TryParse<ParameterLocation>(component.In, ignoreCase: true, out _))
                parameterComponents.Add(component);
            else
                warnings.Add(new OpenApiWarning($"#/components/parameters/{component.Name}", $"Parameter location '{component.In}' is not supported and was skipped."));
        }

        return parse with
        {
            Errors = parse.Errors ?? [],
            Warnings = warnings,
            Endpoints = endpoints,
            Schemas = parse.Schemas ?? [],
            ResponseComponents = parse.ResponseComponents ?? [],
            ParameterComponents = parameterComponents,
            SecuritySchemeComponents = parse.SecuritySchemeComponents ?? [],
            RequestBodyComponents = parse.RequestBodyComponents ?? [],
            TagDefinitions = parse.TagDefinitions ?? [],
            HeaderComponents = parse.HeaderComponents ?? []
        };
    }

    /// <summary>
    /// A dotted name is cut to its last segment when no other schema of the document has the same
    /// last segment.
    /// </summary>
    private static Dictionary<string, string> ShortenSchemaNames(IReadOnlyList<ParsedSchema> schemas)
    {
        static string Short(string name)
        {
            var dot = name.LastIndexOf('.');
            return dot >= 0 && dot < name.Length - 1 ? name[(dot + 1)..] : name;
        }

        var counts = schemas.GroupBy(s => Short(s.Name), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        return schemas
            .Where(s => Short(s.Name) != s.Name && counts[Short(s.Name)] == 1)
            .ToDictionary(s => s.Name, s => Short(s.Name), StringComparer.Ordinal);
    }
}
