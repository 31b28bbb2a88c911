/*
 * Converts OpenAPI JSON text into an Insomnia export serialized as indented JSON.
 * ConvertFromOpenApiAsync parses the text and builds a flat resource list: a workspace, a base
 * environment holding base_url, one folder per distinct first tag, and one request per path
 * operation. Resources are tied together only by ParentId, which points at the workspace id or a
 * folder id. CreateRequest turns query and header parameters into Insomnia fields, and
 * CreateJsonBody builds a sample body by walking the request schema through ResolveSchema,
 * BuildExample, StringExample and NodeToValue. Ids come from NewId and are random, so they differ
 * between runs on the same input.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;

using Microsoft.OpenApi;
using Microsoft.OpenApi.Reader;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Insomnia;

public sealed class InsomniaExportService : IInsomniaExportService
{
    /// <summary>
    /// Used both for the whole export and for each sample body; null properties are skipped, so the
    /// nulls CreateRequest sets for empty parameter or header lists leave no key in the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Insomnia template reference to the environment's base_url, so every request URL follows
    /// whatever that environment holds.
    /// </summary>
    private const string BaseUrlVar = "{{ _.base_url }}";

    public async Task<string> ConvertFromOpenApiAsync(string openApiJsonContent, string workspaceName, string version)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(openApiJsonContent));
        var readResult = await OpenApiDocument.LoadAsync(stream);

        // Any reported error aborts the whole conversion, with all messages joined by commas;
        // warnings are not checked.
        if (readResult.Diagnostic?.Errors?.Any() == true)
        {
            throw new InvalidOperationException(
                $"Failed to parse OpenAPI document: {string.Join(", ", readResult.Diagnostic.Errors.Select(e => e.Message))}");
        }

        // The document may still be null, hence the null-conditional reads below; then the export
        // holds only the workspace and the environment with the fallback URL.
        var document = readResult.Document;

        var resources = new List<InsomniaResource>();
        var workspaceId = NewId("wrk");

        // Name precedence: the caller's name unless blank, then the info title, then "API".
        resources.Add(new InsomniaResource
        {
            Id = workspaceId,
            Type = "workspace",
            Name = string.IsNullOrWhiteSpace(workspaceName)
                ? document?.Info?.Title ?? "API"
                : workspaceName,
            Description = document?.Info?.Description
        });

        resources.Add(new InsomniaResource
        {
            Id = NewId("env"),
            Type = "environment",
            ParentId = workspaceId,
            Name = "Base Environment",
            Data = new Dictionary<string, string> { ["base_url"] = ResolveBaseUrl(document) }
        });

        // Maps tag name to folder id, ignoring case, so "Users" and "users" share one folder named
        // after the first spelling met.
        var tagFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (document?.Paths != null)
        {
            foreach (var path in document.Paths)
            {
                var pathString = path.Key;
                var pathItem = path.Value;
                if (pathItem?.Operations == null) continue;

                // Entries that are not OpenApiParameter instances are dropped here and in
                // CreateRequest.
                var pathLevelParams = pathItem.Parameters?.OfType<OpenApiParameter>().ToList();

                foreach (var op in pathItem.Operations)
                {
                    // Upper-cased so the method name reads like "GET" both in Method and in the
                    // fallback request name.
                    var method = op.Key.ToString().ToUpperInvariant();
                    var operation = op.Value;

                    var parentId = workspaceId;
                    // Only the first tag picks the folder; untagged operations sit directly under
                    // the workspace.
                    var tagName = operation.Tags?.FirstOrDefault()?.Name;
                    if (!string.IsNullOrWhiteSpace(tagName))
                    {
                        // The folder is created the first time its tag appears, so it is added to
                        // the list before any of its requests.
                        if (!tagFolders.TryGetValue(tagName, out var folderId))
                        {
                            folderId = NewId("fld");
                            tagFolders[tagName] = folderId;
                            resources.Add(new InsomniaResource
                            {
                                Id = folderId,
                                Type = "request_group",
                                ParentId = workspaceId,
                                Name = tagName
                            });
                        }

                        parentId = folderId;
                    }

                    resources.Add(CreateRequest(pathString, method, operation, pathLevelParams, parentId));
                }
            }
        }

        var export = new InsomniaExport
        {
            Type = "export",
            ExportFormat = 4,
            ExportSource = "qualetro",
            Resources = resources
        };

        return JsonSerializer.Serialize(export, JsonOptions);
    }

    private static InsomniaResource CreateRequest(
        string path,
        string method,
        Microsoft.OpenApi.OpenApiOperation operation,
        List<OpenApiParameter>? pathLevelParams,
        string parentId)
    {
        // Path-level parameters come first, then operation-level ones, with no merging, so a
        // parameter redefined by the operation appears twice.
        var allParams = new List<OpenApiParameter>();
        if (pathLevelParams != null) allParams.AddRange(pathLevelParams);
        if (operation.Parameters != null) allParams.AddRange(operation.Parameters.OfType<OpenApiParameter>());

        var queryParams = allParams.Where(p => p.In == ParameterLocation.Query).ToList();
        // Required headers are enabled and optional ones disabled, all with empty values; path and
        // cookie parameters get no field, and path placeholders stay in the URL.
        var headerParams = allParams.Where(p => p.In == ParameterLocation.Header)
            .Select(p => new InsomniaHeader
            {
                Name = p.Name ?? string.Empty,
                Value = string.Empty,
                Disabled = !p.Required,
                Description = p.Description
            }).ToList();

        // For a GET on /users/{id} with no summary, Name is "GET /users/{id}" and Url is "{{
        // _.base_url }}/users/{id}"; empty parameter or header lists become null so they vanish
        // from the output.
        return new InsomniaResource
        {
            Id = NewId("req"),
            Type = "request",
            ParentId = parentId,
            Name = string.IsNullOrWhiteSpace(operation.Summary) ? $"{method} {path}" : operation.Summary,
            Description = operation.Description,
            Method = method,
            Url = BaseUrlVar + path,
            Parameters = queryParams.Count > 0
                ? queryParams.Select(p => new InsomniaQueryParam
                {
                    Name = p.Name ?? string.Empty,
                    Value = string.Empty,
                    Disabled = !p.Required,
                    Description = p.Description
                }).ToList()
                : null,
            Headers = headerParams.Count > 0 ? headerParams : null,
            Body = CreateJsonBody(operation.RequestBody as OpenApiRequestBody)
        };
    }

    /// <summary>
    /// Only a content entry keyed exactly "application/json" yields a body; any other media type
    /// leaves the request without one.
    /// </summary>
    private static InsomniaBody? CreateJsonBody(OpenApiRequestBody? requestBody)
    {
        if (requestBody?.Content == null) return null;
        if (!requestBody.Content.TryGetValue("application/json", out var mediaType)) return null;

        var example = BuildExample(ResolveSchema(mediaType.Schema));
        return new InsomniaBody
        {
            MimeType = "application/json",
            Text = JsonSerializer.Serialize(example, JsonOptions)
        };
    }

    private static string ResolveBaseUrl(OpenApiDocument? document)
    {
        var server = document?.Servers?.FirstOrDefault();
        var baseUrl = server?.Url ?? "https://api.example.com";

        if (server?.Variables != null)
        {
            foreach (var variable in server.Variables)
            {
                baseUrl = baseUrl.Replace("{" + variable.Key + "}",
                    variable.Value.Default ?? variable.Value.Enum?.FirstOrDefault() ?? string.Empty);
            }
        }

        return baseUrl;
    }

    /// <summary>
    /// An explicit schema example wins over anything generated; a null schema gives "{}".
    /// </summary>
    private static object? BuildExample(OpenApiSchema? schema, ImmutableHashSet<OpenApiSchema>? expanding = null)
    {
        if (schema == null) return new Dictionary<string, object?>();

        if (schema.Example != null) return NodeToValue(schema.Example);

        // A schema met again inside its own expansion gives "{}", so a schema that refers back to
        // itself through a reference stops there instead of descending until the stack runs out.
        expanding ??= ImmutableHashSet.Create<OpenApiSchema>(ReferenceEqualityComparer.Instance);
        if (expanding.Contains(schema)) return new Dictionary<string, object?>();
        // The set is immutable, so each branch carries only its own ancestors and a schema reused
        // by two sibling properties still expands in both.
        expanding = expanding.Add(schema);

        switch (SchemaType(schema))
        {
            case "object":
                // An object without properties gives "{}"; each property value is built
                // recursively after following references.
                return schema.Properties?.ToDictionary(p => p.Key, p => BuildExample(ResolveSchema(p.Value), expanding)) ??
                       new Dictionary<string, object?>();
            case "array":
                // Arrays get a single sample item built from the item schema.
                return new List<object?> { BuildExample(ResolveSchema(schema.Items), expanding) };
            case "integer":
                return 0;
            case "number":
                return 0.0;
            case "boolean":
                return true;
            case "string":
                return StringExample(schema);
            default:
                return null;
        }
    }

    /// <summary>
    /// Follows a chain of references to its final target; a result that is not an OpenApiSchema
    /// becomes null, which BuildExample renders as "{}".
    /// </summary>
    private static OpenApiSchema? ResolveSchema(IOpenApiSchema? schema)
    {
        while (schema is OpenApiSchemaReference reference) schema = reference.Target;
        return schema as OpenApiSchema;
    }

    /// <summary>
    /// The first enum value takes precedence over the format; known formats map to fixed samples,
    /// anything else to "string".
    /// </summary>
    private static string StringExample(OpenApiSchema schema)
    {
        if (schema.Enum?.Count > 0)
            return NodeToValue(schema.Enum.First())?.ToString() ?? "string";

        return schema.Format switch
        {
            "date" => "2024-01-01",
            "date-time" => "2024-01-01T00:00:00Z",
            "email" => "user@example.com",
            "uuid" => "00000000-0000-0000-0000-000000000000",
            "uri" => "https://example.com",
            _ => "string"
        };
    }

    /// <summary>
    /// Type is a flag set, so the first match in this order wins, e.g. Integer|Number gives
    /// "integer" and String|Null gives "string"; a type with none of these flags gives null.
    /// </summary>
    private static string? SchemaType(OpenApiSchema? schema)
    {
        var t = schema?.Type;
        if (t == null) return null;
        if (t.Value.HasFlag(Microsoft.OpenApi.JsonSchemaType.Object)) return "object";
        if (t.Value.HasFlag(Microsoft.OpenApi.JsonSchemaType.Array)) return "array";
        if (t.Value.HasFlag(Microsoft.OpenApi.JsonSchemaType.String)) return "string";
        if (t.Value.HasFlag(Microsoft.OpenApi.JsonSchemaType.Integer)) return "integer";
        if (t.Value.HasFlag(Microsoft.OpenApi.JsonSchemaType.Number)) return "number";
        if (t.Value.HasFlag(Microsoft.OpenApi.JsonSchemaType.Boolean)) return "boolean";
        return null;
    }

    /// <summary>
    /// Converts a JSON node into plain values the serializer can write again. Scalars are tried as
    /// string, long, double, then bool, so 3 stays a long and 3.5 becomes a double; anything else
    /// falls back to its text.
    /// </summary>
    private static object? NodeToValue(System.Text.Json.Nodes.JsonNode? node)
    {
        switch (node)
        {
            case null:
                return null;
            case System.Text.Json.Nodes.JsonValue v:
                if (v.TryGetValue<string>(out var s)) return s;
                if (v.TryGetValue<long>(out var l)) return l;
                if (v.TryGetValue<double>(out var d)) return d;
                if (v.TryGetValue<bool>(out var b)) return b;
                return v.ToString();
            case System.Text.Json.Nodes.JsonArray arr:
                return arr.Select(NodeToValue).ToList();
            case System.Text.Json.Nodes.JsonObject obj:
                return obj.ToDictionary(kv => kv.Key, kv => NodeToValue(kv.Value));
            default:
                return node.ToString();
        }
    }

    /// <summary>
    /// Gives the prefix, an underscore and 32 hex digits with no dashes, e.g. "req_" followed by
    /// the digits.
    /// </summary>
    private static string NewId(string prefix) => $"{prefix}_{Guid.NewGuid():N}";
}
