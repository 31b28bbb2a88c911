/*
 * Turns an OpenAPI document given as JSON text into the JSON text of a Postman collection.
 * ConvertFromOpenApiAsync parses the text, builds the collection's info, request items and
 * variables from the parsed document, then serializes the result with one shared options instance.
 * Requests are grouped into folders by their first tag. Each request's URL starts with a
 * {{base_url}} variable whose value comes from the document's first server entry. Parameters,
 * request bodies and responses get placeholder values taken from examples or schema types, built
 * by a recursive example generator and helpers that flatten JsonNode values.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Reader;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services.Postman;

/// <summary>
/// Converts OpenAPI/Swagger documents to Postman collections.
/// </summary>
public class PostmanService : IPostmanService
{
    /// <summary>
    /// Output is indented, and null properties are left out of the JSON, so optional parts set to
    /// null below (headers, path variables, query entries, responses) simply do not appear.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Throws InvalidOperationException carrying every parser error message, joined with commas;
    /// diagnostic warnings are not checked. The builders below use null-conditional access in case
    /// the parsed document is null.
    /// </summary>
    public async Task<string> ConvertFromOpenApiAsync(string openApiJsonContent, string? collectionName, string? version)
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(openApiJsonContent));
        var readResult = await OpenApiDocument.LoadAsync(stream);

        // Comparing with true makes a null diagnostic or a null error list count as no errors.
        if (readResult.Diagnostic?.Errors?.Any() == true)
        {
            throw new InvalidOperationException($"Failed to parse OpenAPI document: {string.Join(", ", readResult.Diagnostic.Errors.Select(e => e.Message))}");
        }

        var document = readResult.Document;

        var collection = new PostmanCollection
        {
            Info = CreateInfo(document, collectionName, version),
            Item = CreateItems(document),
            Variable = CreateVariables(document)
        };

        return JsonSerializer.Serialize(collection, JsonOptions);
    }

    private static PostmanInfo CreateInfo(OpenApiDocument document, string? collectionName, string? version)
    {
        // A null, empty or whitespace collection name falls back to the document title, then to
        // "API Collection". The version falls back to the document's version only when it is null,
        // so an empty string is kept.
        return new PostmanInfo
        {
            Name = string.IsNullOrWhiteSpace(collectionName) ? document?.Info?.Title ?? "API Collection" : collectionName,
            Description = document?.Info?.Description,
            Version = version ?? document?.Info?.Version
        };
    }

    /// <summary>
    /// Builds the top-level item list in path order: tagged operations go into folders, and
    /// untagged ones stay at the top level as plain requests.
    /// </summary>
    private static List<PostmanItem> CreateItems(OpenApiDocument document)
    {
        var items = new List<PostmanItem>();
        // The lookup ignores case, so tags "Users" and "users" share one folder, named with
        // whichever spelling appears first.
        var folderMap = new Dictionary<string, PostmanItem>(StringComparer.OrdinalIgnoreCase);

        if (document?.Paths == null) return items;

        foreach (var pathEntry in document.Paths)
        {
            var path = pathEntry.Key;
            var operations = pathEntry.Value?.Operations;
            if (operations == null) continue;

            foreach (var opEntry in operations)
            {
                // The operation key's name is upper-cased to form the Postman method, so Get
                // becomes "GET".
                var method = opEntry.Key.ToString().ToUpperInvariant();
                var operation = opEntry.Value;
                // Only entries that are OpenApiParameter instances survive OfType; any other
                // parameter type is dropped.
                var pathLevelParams = pathEntry.Value?.Parameters?.OfType<OpenApiParameter>().ToList();

                var postmanItem = CreateRequestItem(path, method, operation, pathLevelParams);

                // Group by first tag if available
                var tagName = operation.Tags?.FirstOrDefault()?.Name;
                if (!string.IsNullOrWhiteSpace(tagName))
                {
                    // A folder joins the item list when its tag is first seen, so folders sit
                    // where their first operation appears, interleaved with untagged requests.
                    if (!folderMap.TryGetValue(tagName, out var folder))
                    {
                        folder = new PostmanItem { Name = tagName, Item = new List<PostmanItem>() };
                        folderMap[tagName] = folder;
                        items.Add(folder);
                    }
                    // An operation with several tags is placed only under its first tag.
                    folder.Item!.Add(postmanItem);
                }
                else
                {
                    items.Add(postmanItem);
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Path-level parameters come first in the merged list, followed by the operation's own; the
    /// same list feeds both the URL builder and the header builder. The item name is the summary,
    /// or a form like "GET /users/{id}" when there is no summary.
    /// </summary>
    private static PostmanItem CreateRequestItem(string path, string method, OpenApiOperation operation, IList<OpenApiParameter>? pathLevelParams)
    {
        var parameters = new List<OpenApiParameter>();
        if (pathLevelParams != null)
            parameters.AddRange(pathLevelParams);
        if (operation.Parameters != null)
            parameters.AddRange(operation.Parameters.OfType<OpenApiParameter>());

        var url = CreateUrl(path, parameters);
        var headers = CreateHeaders(parameters);
        // A request body that is not an OpenApiRequestBody instance becomes null here, which gives
        // the request no body.
        var body = CreateBody(operation.RequestBody as OpenApiRequestBody);
        var responses = CreateResponses(operation.Responses, method, path);

        return new PostmanItem
        {
            Name = operation.Summary ?? $"{method} {path}",
            Description = operation.Description,
            Request = new PostmanRequest
            {
                Method = method,
                Url = url,
                Header = headers.Count > 0 ? headers : null,
                Body = body,
                Description = operation.Description
            },
            Response = responses
        };
    }

    /// <summary>
    /// Path parameters become Postman path variables and query parameters become query entries;
    /// parameters in any other location are skipped here. Optional query parameters are kept but
    /// marked disabled.
    /// </summary>
    private static PostmanUrl CreateUrl(string path, List<OpenApiParameter> parameters)
    {
        var pathVars = new List<PostmanPathVariable>();
        var queryParams = new List<PostmanQueryParam>();

        foreach (var param in parameters)
        {
            switch (param.In)
            {
                case ParameterLocation.Path:
                    pathVars.Add(new PostmanPathVariable
                    {
                        Key = param.Name ?? "",
                        Value = GetExampleValue(param),
                        Description = param.Description
                    });
                    break;
                case ParameterLocation.Query:
                    queryParams.Add(new PostmanQueryParam
                    {
                        Key = param.Name ?? "",
                        Value = GetExampleValue(param),
                        Description = param.Description,
                        Disabled = !param.Required
                    });
                    break;
            }
        }

        var postmanPath = ConvertPathToPostmanFormat(path);
        // The doubled braces in the interpolated string produce the literal "{{base_url}}" prefix,
        // giving for example "{{base_url}}/users/:id".
        var rawUrl = $"{{{{base_url}}}}{postmanPath}";
        // Only enabled (required) query parameters go into the raw URL, for example
        // "?page=1&size=1"; disabled ones remain only in the Query list.
        if (queryParams.Any(q => !q.Disabled))
        {
            var qs = string.Join("&", queryParams.Where(q => !q.Disabled).Select(q => $"{q.Key}={q.Value}"));
            rawUrl += $"?{qs}";
        }

        // For "/users/:id" this yields the segments "users" and ":id".
        var pathSegments = postmanPath.TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();

        return new PostmanUrl
        {
            Raw = rawUrl,
            Host = new List<string> { "{{base_url}}" },
            Path = pathSegments,
            Variable = pathVars.Count > 0 ? pathVars : null,
            Query = queryParams.Count > 0 ? queryParams : null
        };
    }

    /// <summary>
    /// Replaces each "{name}" segment with ":name", so "/users/{id}/posts/{postId}" becomes
    /// "/users/:id/posts/:postId".
    /// </summary>
    private static string ConvertPathToPostmanFormat(string path)
    {
        return Regex.Replace(path, @"\{([^}]+)\}", ":$1");
    }

    /// <summary>
    /// Each header parameter becomes a header entry whose value is its example or an empty string;
    /// optional headers are disabled.
    /// </summary>
    private static List<PostmanHeader> CreateHeaders(List<OpenApiParameter> parameters)
    {
        var headers = new List<PostmanHeader>();

        foreach (var param in parameters.Where(p => p.In == ParameterLocation.Header))
        {
            headers.Add(new PostmanHeader
            {
                Key = param.Name ?? "",
                Value = GetExampleValue(param) ?? "",
                Description = param.Description,
                Disabled = !param.Required
            });
        }

        return headers;
    }

    /// <summary>
    /// Content types are checked in a fixed order: JSON, then multipart form data, then
    /// URL-encoded. The first one present wins, and a body with only other content types yields no
    /// body.
    /// </summary>
    private static PostmanBody? CreateBody(OpenApiRequestBody? requestBody)
    {
        if (requestBody?.Content == null) return null;

        if (requestBody.Content.TryGetValue("application/json", out var jsonContent))
        {
            // An inline schema is used directly; otherwise the target of a schema reference is
            // used. If neither yields a schema, GetSchemaExample returns "{}".
            var schemaData = jsonContent.Schema as OpenApiSchema ?? (jsonContent.Schema as OpenApiSchemaReference)?.Target as OpenApiSchema;
            var exampleJson = GetSchemaExample(schemaData);
            return new PostmanBody
            {
                Mode = "raw",
                Raw = exampleJson,
                Options = new PostmanBodyOptions
                {
                    Raw = new PostmanRawOptions { Language = "json" }
                }
            };
        }

        if (requestBody.Content.TryGetValue("multipart/form-data", out var formData))
        {
            var formDataItems = new List<PostmanFormDataItem>();
            var schema = formData.Schema as OpenApiSchema;
            if (schema?.Properties != null)
            {
                foreach (var prop in schema.Properties)
                {
                    var propSchema = prop.Value as OpenApiSchema;
                    formDataItems.Add(new PostmanFormDataItem
                    {
                        Key = prop.Key,
                        Value = "",
                        Type = GetSchemaTypeString(propSchema) == "string" && propSchema?.Format == "binary" ? "file" : "text",
                        Description = propSchema?.Description
                    });
                }
            }

            return new PostmanBody
            {
                Mode = "formdata",
                FormData = formDataItems.Count > 0 ? formDataItems : null
            };
        }

        if (requestBody.Content.TryGetValue("application/x-www-form-urlencoded", out var urlEncoded))
        {
            var urlEncodedItems = new List<PostmanUrlEncodedItem>();
            var schema = urlEncoded.Schema as OpenApiSchema;
            if (schema?.Properties != null)
            {
                foreach (var prop in schema.Properties)
                {
                    var propSchema = prop.Value as OpenApiSchema;
                    urlEncodedItems.Add(new PostmanUrlEncodedItem
                    {
                        Key = prop.Key,
                        Value = "",
                        Description = propSchema?.Description
                    });
                }
            }

            return new PostmanBody
            {
                Mode = "urlencoded",
                UrlEncoded = urlEncodedItems.Count > 0 ? urlEncodedItems : null
            };
        }

        return null;
    }

    /// <summary>
    /// Produces one example response per status key, each with a JSON Content-Type header. An
    /// absent or empty response map yields null, so the property is omitted.
    /// </summary>
    private static List<PostmanResponse>? CreateResponses(OpenApiResponses? responses, string method, string path)
    {
        if (responses == null || !responses.Any()) return null;

        var result = new List<PostmanResponse>();

        foreach (var responseEntry in responses)
        {
            // "default" and any key that does not parse as an integer, such as "2XX", map to 200.
            var statusCode = responseEntry.Key == "default" ? 200 : (int.TryParse(responseEntry.Key, out var parsed) ? parsed : 200);
            var statusText = GetHttpStatusText(statusCode);
            string? body = null;

            if (responseEntry.Value.Content?.TryGetValue("application/json", out var jsonContent) == true)
            {
                // When the schema is not an OpenApiSchema instance, the body stays null and no
                // preview language is set.
                var schemaData = jsonContent.Schema as OpenApiSchema;
                body = GetSchemaExample(schemaData);
            }

            result.Add(new PostmanResponse
            {
                Name = $"{statusCode} {statusText}",
                Status = statusText,
                Code = statusCode,
                Body = body,
                PreviewLanguage = body != null ? "json" : null,
                Header = new List<PostmanHeader> { new() { Key = "Content-Type", Value = "application/json" } }
            });
        }

        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Returns exactly one variable, base_url, built from the first server's URL or a fixed default
    /// address when there is no server.
    /// </summary>
    private static List<PostmanVariable> CreateVariables(OpenApiDocument document)
    {
        var variables = new List<PostmanVariable>();
        var server = document?.Servers?.FirstOrDefault();
        var baseUrl = server?.Url ?? "https://api.example.com";

        if (server?.Variables != null)
        {
            foreach (var variable in server.Variables)
            {
                // Each "{name}" placeholder in the server URL is replaced with that variable's
                // default, else its first enum value, else an empty string.
                baseUrl = baseUrl.Replace($"{{{variable.Key}}}", variable.Value.Default ?? variable.Value.Enum?.FirstOrDefault() ?? "");
            }
        }

        variables.Add(new PostmanVariable
        {
            Key = "base_url",
            Value = baseUrl,
            Type = "string",
            Description = "Base URL for API requests"
        });

        return variables;
    }

    /// <summary>
    /// Picks a value in this order: the parameter's example, then the schema's example, then a
    /// placeholder chosen by type and format. Integer gives "1", number "1.0" and boolean "true";
    /// known string formats give a fixed sample, and anything else gives an empty string.
    /// </summary>
    private static string? GetExampleValue(OpenApiParameter param)
    {
        if (param.Example != null)
            return ConvertJsonNodeToString(param.Example);

        var schema = param.Schema as OpenApiSchema;
        if (schema?.Example != null)
            return ConvertJsonNodeToString(schema.Example);

        var type = GetSchemaTypeString(schema);
        var format = schema?.Format;

        return type switch
        {
            "integer" => "1",
            "number" => "1.0",
            "boolean" => "true",
            "string" => format switch
            {
                "date" => "2024-01-01",
                "date-time" => "2024-01-01T00:00:00Z",
                "email" => "user@example.com",
                "uuid" => "00000000-0000-0000-0000-000000000000",
                _ => ""
            },
            _ => ""
        };
    }

    /// <summary>
    /// Serializes the generated example with the shared options; a null schema or any exception
    /// during generation or serialization gives "{}".
    /// </summary>
    private static string GetSchemaExample(OpenApiSchema? schema)
    {
        if (schema == null) return "{}";

        try
        {
            return JsonSerializer.Serialize(GenerateExampleFromSchema(schema), JsonOptions);
        }
        catch
        {
            return "{}";
        }
    }

    /// <summary>
    /// Works recursively: an explicit example wins, and otherwise objects and arrays descend into
    /// their property and item schemas. Integers get 0, numbers 0.0 and booleans true; a missing or
    /// unrecognised type gives null.
    /// </summary>
    private static object? GenerateExampleFromSchema(OpenApiSchema schema)
    {
        if (schema.Example != null)
            return ConvertJsonNode(schema.Example);

        var type = GetSchemaTypeString(schema);

        return type switch
        {
            "object" => GenerateObjectExample(schema),
            "array" => GenerateArrayExample(schema),
            "string" => GenerateStringExample(schema),
            "integer" => schema.Example != null ? ConvertJsonNode(schema.Example) : 0,
            "number" => schema.Example != null ? ConvertJsonNode(schema.Example) : 0.0,
            "boolean" => schema.Example != null ? ConvertJsonNode(schema.Example) : true,
            _ => null
        };
    }

    /// <summary>
    /// Properties whose schema is not an OpenApiSchema instance are left out, so an object with no
    /// usable properties gives {}.
    /// </summary>
    private static Dictionary<string, object?> GenerateObjectExample(OpenApiSchema schema)
    {
        var obj = new Dictionary<string, object?>();
        if (schema.Properties != null)
        {
            foreach (var prop in schema.Properties)
            {
                var propSchema = prop.Value as OpenApiSchema;
                if (propSchema != null)
                {
                    obj[prop.Key] = GenerateExampleFromSchema(propSchema);
                }
            }
        }
        return obj;
    }

    /// <summary>
    /// The example array holds exactly one element built from the item schema, or no elements when
    /// there is no usable item schema.
    /// </summary>
    private static List<object?> GenerateArrayExample(OpenApiSchema schema)
    {
        var itemsSchema = schema.Items as OpenApiSchema;
        if (itemsSchema != null)
        {
            return new List<object?> { GenerateExampleFromSchema(itemsSchema) };
        }
        return new List<object?>();
    }

    /// <summary>
    /// The first enum value wins, and "string" is used if it converts to null. Without an enum the
    /// format picks a sample, and an unknown or missing format gives "string".
    /// </summary>
    private static string? GenerateStringExample(OpenApiSchema schema)
    {
        if (schema.Enum?.Count > 0)
            return ConvertJsonNodeToString(schema.Enum.First()) ?? "string";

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
    /// Extracts the schema type string from the parsed Type property.
    /// </summary>
    private static string? GetSchemaTypeString(OpenApiSchema? schema)
    {
        if (schema?.Type == null) return null;

        // Schema types are flags, so a combined type such as string plus null matches more than
        // one check. The checks run in a fixed priority order and the first match wins, so
        // string|null gives "string".
        var type = schema.Type.Value;
        if (type.HasFlag(JsonSchemaType.Object)) return "object";
        if (type.HasFlag(JsonSchemaType.Array)) return "array";
        if (type.HasFlag(JsonSchemaType.String)) return "string";
        if (type.HasFlag(JsonSchemaType.Integer)) return "integer";
        if (type.HasFlag(JsonSchemaType.Number)) return "number";
        if (type.HasFlag(JsonSchemaType.Boolean)) return "boolean";
        if (type.HasFlag(JsonSchemaType.Null)) return "null";

        return null;
    }

    /// <summary>
    /// Flattens a node to text. A scalar gives its ToString text. An array gives its first item
    /// whose text is neither empty nor "null". Anything else, including an array with no such item,
    /// gives the node's JSON text, for example "[]".
    /// </summary>
    private static string? ConvertJsonNodeToString(JsonNode? node)
    {
        if (node == null) return null;

        if (node is JsonValue value)
            return value.ToString();

        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                var text = item?.ToString();
                if (!string.IsNullOrEmpty(text) && text != "null")
                    return text;
            }
        }

        return node.ToString();
    }

    private static object? ConvertJsonNode(JsonNode? node)
    {
        if (node == null) return null;

        // Tries string, int, long, double, then bool in that order, so 5 becomes an int,
        // 3000000000 becomes a long and 2.5 becomes a double.
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out var s)) return s;
            if (value.TryGetValue<int>(out var i)) return i;
            if (value.TryGetValue<long>(out var l)) return l;
            if (value.TryGetValue<double>(out var d)) return d;
            if (value.TryGetValue<bool>(out var b)) return b;
            return value.ToString();
        }

        // Arrays and objects are converted recursively into lists and dictionaries, so
        // JsonSerializer writes them back out as plain JSON.
        if (node is JsonArray array)
            return array.Select(ConvertJsonNode).ToList();

        if (node is JsonObject obj)
            return obj.ToDictionary(kv => kv.Key, kv => ConvertJsonNode(kv.Value));

        return node.ToString();
    }

    /// <summary>
    /// Any code not listed here, such as 202, gets "Unknown".
    /// </summary>
    private static string GetHttpStatusText(int statusCode)
    {
        return statusCode switch
        {
            200 => "OK",
            201 => "Created",
            204 => "No Content",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            409 => "Conflict",
            422 => "Unprocessable Entity",
            500 => "Internal Server Error",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            _ => "Unknown"
        };
    }
}
