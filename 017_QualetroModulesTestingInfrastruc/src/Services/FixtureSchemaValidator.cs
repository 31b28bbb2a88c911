/*
 * Checks fixture JSON against a JSON Schema entry by entry and collects a path and error kind for
 * each failure. A top-level object has each property value validated on its own, and a top-level
 * array has each element validated. Any other root is validated whole. Blank input or a schema or
 * content that fails to parse yields an empty list, not an exception.
 */
using System.Text.Json.Nodes;
using NJsonSchema;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Infrastructure.Services;

public class FixtureSchemaValidator : IFixtureSchemaValidator
{
    public async Task<IReadOnlyList<FixtureValidationError>> ValidateAsync(
        string contentJson,
        string jsonSchema,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(contentJson) || string.IsNullOrWhiteSpace(jsonSchema))
            return [];

        JsonSchema schema;
        try
        {
            schema = await JsonSchema.FromJsonAsync(jsonSchema, cancellationToken);
        }
        catch
        {
            return [];
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(contentJson);
        }
        catch
        {
            return [];
        }

        var errors = new List<FixtureValidationError>();

        switch (root)
        {
            case JsonObject jsonObject:
                foreach (var (key, node) in jsonObject)
                {
                    // Null entries are skipped and produce no errors.
                    if (node is null)
                        continue;
                    // The path is rooted at the property name, so key "user1" gives "$.user1".
                    AppendErrors(schema, node.ToJsonString(), $"$.{key}", errors);
                }

                break;
            case JsonArray jsonArray:
                for (var i = 0; i < jsonArray.Count; i++)
                {
                    var node = jsonArray[i];
                    if (node is null)
                        continue;
                    AppendErrors(schema, node.ToJsonString(), $"$[{i}]", errors);
                }

                break;
            default:
                AppendErrors(schema, contentJson, "$", errors);
                break;
        }

        return errors;
    }

    private static void AppendErrors(JsonSchema schema,
        string entryJson,
        string basePath,
        List<FixtureValidationError> sink)
    {
        // At most 20 errors are kept per entry, with no overall cap.
        foreach (var error in schema.Validate(entryJson).Take(20))
        {
            // An empty or "#" path points at the entry itself, and otherwise the schema path is
            // appended: "$.user1" plus "#/name" gives "$.user1/name".
            var jsonPath = string.IsNullOrEmpty(error.Path) || error.Path == "#"
                ? basePath
                : basePath + error.Path.TrimStart('#');

            sink.Add(new FixtureValidationError(jsonPath, error.Kind.ToString()));
        }
    }
}
