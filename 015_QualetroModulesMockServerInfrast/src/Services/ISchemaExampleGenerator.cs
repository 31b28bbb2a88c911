using Qualetro.Modules.MockServer.Domain.Models;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Service for generating example responses from JSON Schema definitions.
/// Supports "Exact" and "Dynamic" mock types.
/// </summary>
public interface ISchemaExampleGenerator
{
    /// <summary>
    /// Generate a static example from a JSON Schema.
    /// </summary>
    /// <param name="schemaJson">The JSON Schema as a string.</param>
    /// <param name="schemaId">Id of the schema being generated (for cycle detection).</param>
    /// <param name="schemaLookup">Dictionary of schema key to schema JSON for resolving references.</param>
    /// <returns>A JSON string conforming to the schema.</returns>
    string GenerateExample(string schemaJson, long? schemaId, IReadOnlyDictionary<string, string> schemaLookup);

    /// <summary>
    /// Generate a dynamic template with placeholders from a JSON Schema.
    /// Placeholders are resolved at runtime by ResponseProcessor.
    /// </summary>
    string GenerateDynamicTemplate(
        string schemaJson,
        long? schemaId,
        IReadOnlyDictionary<string, string> schemaLookup,
        IReadOnlyList<SmartMockMatchingRule>? additionalRules = null);
}
